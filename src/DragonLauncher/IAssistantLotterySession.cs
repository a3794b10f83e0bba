/*
 * Gives lottery automation one async surface for reading state, rolling a count, opening
 * everything, waiting, checking elapsed time and stop requests, and reporting or logging text.
 */
namespace DragonLauncher;

using System.Threading.Tasks;
using NewAssistant;

internal interface IAssistantLotterySession
{
    Task<AssistantLotteryState> ReadAsync();
    Task RollAsync(int count);
    Task OpenAllAsync();
    Task DelayAsync(int milliseconds);
    long ElapsedMilliseconds { get; }
    bool StopRequested { get; }
    void Report(string text, bool success);
    void Log(string text);
}
