/*
 * The lifecycle states that a live output can be reported in.
 */
namespace POV;

public enum LiveState { Pending, Connecting, Online, Reconnecting, Failed, Stopped }
