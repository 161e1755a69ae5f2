/*
 * Declares the choices for connection security and for the incoming mail protocol.
 */
namespace Burgbote.Models;

public enum SecurityMode { SslTls, StartTls, None }
public enum IncomingProtocol { Imap, Pop3 }
