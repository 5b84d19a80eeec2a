/// <summary>
/// Options for authentication modes. Used in OpAuthenticate by PhotonNetwork.Authenticate().
/// </summary>
public enum CustomAuthenticationType : byte
{
    /// <summary>Use a custom authentification service. Currently the only implemented option.</summary>
    Custom = 0,

    /// <summary>Authenticates users by their Steam Id. Set PhotonNetwork.AuthValues.UserId to their SteamId as string.</summary>
    Steam = 1,

    /// <summary>Authenticates users by their Facebook Id. Set PhotonNetwork.AuthValues.UserId to their Facebook Id as string.</summary>
    Facebook = 2,

    /// <summary>Disables custom authentification. Same as not providing any AuthenticationValues for connect (more precisely for OpAutenticate).</summary>
    None = byte.MaxValue
}
