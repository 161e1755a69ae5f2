/*
 * Lists the composing modes: new message, reply, reply-all, and forward.
 */
namespace Burgbote.ViewModels;

public enum ComposeMode { New, Reply, ReplyAll, Forward }
