// Stand-in for Hammock.Retries (Hammock REST library): the retry policy BoxFiles sets (it asks for
// no retries, so requests are sent once).
namespace Hammock.Retries
{
    public class RetryPolicy
    {
        public int RetryCount { get; set; }
    }
}
