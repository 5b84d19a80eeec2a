/// <summary>
/// Two encryption modes with explicit values: payload is 0 and datagram is 10.
/// </summary>
public enum EncryptionMode
{
    PayloadEncryption = 0,
    DatagramEncryption = 10
}
