namespace Dorrevio.Net.Models
{
    /// <summary>A user of the database; DomainID is the user's id at identity.</summary>
    public class User
    {
        public string DomainID { get; set; }
        public string Username { get; set; }
    }
}
