namespace CyriLin.Services;

/// <summary>
/// Outcome of a code request.
/// </summary>
public enum RequestCodeResult
{
    /// <summary>
    /// Sent is zero, so an unassigned result reads as Sent.
    /// </summary>
    Sent,
    InvalidEmail,
    NetworkError,
}
