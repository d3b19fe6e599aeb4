/*
 * External adapter access: awaiting the user, allowed or denied.
 */
namespace Veltaro.Sessions;

public enum ExternalAdapterAccess { AwaitingUser, Allowed, Denied }
