namespace Dorrevio.Net.Models
{
    /// <summary>A volume password, encrypted with the agent's RSA public key, in hex.</summary>
    public class CreateVolumePassword
    {
        public int MachineAgentId { get; set; }
        public string EncryptedPasswordHex { get; set; }
    }

    public class ChangeVolumePassword : CreateVolumePassword
    {
    }

    /// <summary>An agent's confirmation of an encryption command, naming the command's id.</summary>
    public class AgentConfirmation
    {
        public string RequestId { get; set; }
    }
}
