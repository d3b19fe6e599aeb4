namespace Veltaro.Host;

/// <summary>Which of four things went wrong in an account operation.</summary>
public enum AccountErrorKind { Unavailable, InvalidResponse, Http, Storage }
