/*
 * A single-method sink for text messages; implementations decide where they go.
 */
namespace EvbeVio.Services
{
    public interface ILogger
    {
        void Log(string message);
    }
}
