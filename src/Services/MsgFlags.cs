/*
 * Message state markers whose distinct power-of-two values combine via bitwise OR, with zero
 * meaning none.
 */
using System;

namespace Burgbote.Services;

[Flags]
public enum MsgFlags
{
    None     = 0,
    Seen     = 1,
    Flagged  = 2,
    Answered = 4,
    Draft    = 8,
}
