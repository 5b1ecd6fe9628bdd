/*
 * Base for API responses; Status and Message bind by name in any letter case.
 */
using Newtonsoft.Json;
namespace DrariRix.Models
{
    public class Response
    {
        public string Status { get; set; }
        public string Message { get; set; }
    }
}
