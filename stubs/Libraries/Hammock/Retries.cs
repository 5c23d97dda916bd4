// Stand-in for Hammock.Retries (Hammock REST library): a request without a response is sent again
// up to RetryCount more times.
namespace Hammock.Retries
{
    public class RetryPolicy
    {
        public int RetryCount { get; set; }
    }
}
