/// <summary>
/// Three authentication modes: Auth (0), AuthOnce (1) and AuthOnceWss (2).
/// </summary>
public enum AuthModeOption
{
    Auth,
    AuthOnce,
    AuthOnceWss,
}
