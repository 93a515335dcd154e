/*
 * Declares an empty payment response type with no members or behavior.
 */
using PelreRel.Models;
using Newtonsoft.Json;

namespace PelreRel.Services
{
    public class PaymentResponse
    {
        
    }
}
