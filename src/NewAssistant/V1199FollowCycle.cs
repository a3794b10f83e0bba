/*
 * Runs one attempt to start the game's own follow on a chosen teammate. The caller calls Tick over
 * and over with the newest sample and the current time, shows the returned status text, and stops
 * once Finished is set. Tick submits at most one successful request, then waits for the sampled
 * follow target to match.
 */
namespace NewAssistant;

internal sealed record V1199FollowRequest(
    V1199FollowSelection Selection,
    string Session,
    int MapId);

internal sealed class V1199FollowCycle(V1199FollowRequest request, long startedAt)
{
    private const int StartTimeoutMs = 30_000;
    private const int ConfirmTimeoutMs = 3_000;

    private V1199FollowRequest request = request;
    private V1199FollowSelection Selection => request.Selection;
    private long startedAt = startedAt;
    private long sentAt;

    internal bool Finished { get; private set; }
    internal bool Confirmed { get; private set; }

    internal string Tick(
        V1199FollowSample? sample,
        long now,
        Func<V1199FollowSample, bool> submit)
    {
        // A sample from another session or map ends the cycle. A null sample skips this check and
        // the follow-target check below.
        if (sample is not null &&
            (sample.Session != request.Session || sample.MapId != request.MapId))
        {
            Finished = true;
            return "角色或地图已变化，请重新发起跟随";
        }

        if (sample?.Team?.FollowTarget == Selection.RoleId)
        {
            Finished = true;
            Confirmed = true;
            return $"原版跟随已确认 · {Selection.Name}，可在游戏内手动接管移动";
        }
        // Once a request is sent, only the 3 s confirm window counts. For example, sent at 10,000,
        // it is still waiting at 12,999 and finishes unconfirmed at 13,000.
        if (sentAt != 0)
        {
            if (now - sentAt < ConfirmTimeoutMs) return "已发起，等候游戏确认原版跟随";
            Finished = true;
            return "未读到原版跟随确认，请查看游戏内状态";
        }
        if (now - startedAt >= StartTimeoutMs)
        {
            Finished = true;
            return "等待跟随窗口已超时，请重新发起";
        }

        var team = sample?.Team;
        if (team is null) return "等待可核对的原版队伍名单";
        if (!team.TeammateIds.Contains(Selection.RoleId)) { Finished = true; return "指定队员已经离队，请重新选择"; }
        if (team.FollowTarget is null || sample!.Rows.All(
                row => row.RoleId != Selection.RoleId || row.Name != Selection.Name))
            return "等待游戏打开队伍名单并显示指定队员";

        // A false submit leaves sentAt at zero, so a later Tick tries again until the 30 s start
        // timeout.
        if (!submit(sample!)) return "等待绑定的游戏窗口切到前台";
        sentAt = now;
        return "已发起，等候游戏确认原版跟随";
    }
}
