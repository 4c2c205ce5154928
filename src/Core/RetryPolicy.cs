/*
 * Runs an async action and retries any failure after a doubling delay, except usage-limit and
 * context-window exceptions, which propagate at once.
 */
namespace Calsatix.Nori.Cli.Core;

public static class RetryPolicy
{
    public static async Task<T> ExecuteAsync<T>(
        Func<Task<T>> action,
        int maxRetries,
        int delayMs,
        Action<Exception>? onFailedAttempt = null)
    {
        int retries = 0;

        while (true)
        {
            try
            {
                return await action();
            }
            catch (UsageLimitException)
            {
                throw;
            }
            catch (ContextWindowExceededException)
            {
                throw;
            }
            catch (Exception ex)
            {
                onFailedAttempt?.Invoke(ex);
                retries++;
                // With maxRetries 3 the action runs up to four times; the fourth failure throws,
                // wrapping only that last exception.
                if (retries > maxRetries)
                {
                    throw new AggregateException($"Operation failed after {maxRetries} retries.", ex);
                }
                
                // Doubles from delayMs: with 500, the waits are 500, 1000, then 2000ms.
                int currentDelay = delayMs * (int)Math.Pow(2, retries - 1);
                Console.WriteLine($"[RetryPolicy] Attempt {retries} failed: {ex.Message}. Waiting {currentDelay}ms before next retry...");
                await Task.Delay(currentDelay);
            }
        }
    }
}
