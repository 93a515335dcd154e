namespace PelreRel.Models
{
    /// <summary>
    /// One user in the Admin tab's list; purchases are looked up by id.
    /// </summary>
    public class UserModel
    {
        public int id { get; set; }
    }
}
