/*
 * Mutable record of one backed-up mail's file, identifiers, flags and date.
 */
using System;

namespace Burgbote.Services
{
    public sealed class BackupMailMeta
    {
        /// <summary>
        /// Starts as an empty string, so it is non-null until assigned.
        /// </summary>
        public string File { get; set; } = "";
        public uint Uid { get; set; }
        public string? Pop3Uid { get; set; }
        public int Flags { get; set; }
        public DateTimeOffset? InternalDate { get; set; }
        public string? MessageId { get; set; }
    }
}
