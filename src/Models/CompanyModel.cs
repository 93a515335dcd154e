/*
 * A data holder with a single Name string.
 */
namespace PelreRel.Models
{
    public  class CompanyModel
    {
        public string Name { get; set; }
    }
}
