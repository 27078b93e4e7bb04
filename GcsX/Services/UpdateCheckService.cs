using System.Diagnostics;
using System.Xml.Linq;

namespace GcsX.Services;

/// <summary>
/// ClickOnce update check: the installed version comes from the ClickOnce launcher's environment
/// (ClickOnce_IsNetworkDeployed, ClickOnce_CurrentVersion), the published one from the deployment
/// manifest (.application) at <see cref="DeploymentUrl"/>.
/// </summary>
public static class UpdateCheckService
{
    public const string DefaultDeploymentUrl = "https://downloads.example/gcsx/GcsX.application";

    /// <summary>
    /// Where this installation updates from; otherwise the GCSX_DEPLOYMENT_URL environment
    /// setting, otherwise <see cref="DefaultDeploymentUrl"/>.
    /// </summary>
    public static string DeploymentUrl { get; } =
        Env("ClickOnce_UpdateLocation") ?? Env("GCSX_DEPLOYMENT_URL") ?? DefaultDeploymentUrl;

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public sealed record Result(UpdateCheckStatus Status, string? CurrentVersion, string? ServerVersion, string? FailureReason);

    /// <summary>Never throws: a failure comes back as <see cref="UpdateCheckStatus.Failed"/> with the reason.</summary>
    public static async Task<Result> CheckAsync(CancellationToken ct)
    {
        string? current = string.Equals(Env("ClickOnce_IsNetworkDeployed"), "true", StringComparison.OrdinalIgnoreCase)
            ? Env("ClickOnce_CurrentVersion") : null;
        string server;
        try
        {
            var manifest = XDocument.Parse(await Http.GetStringAsync(DeploymentUrl, ct).ConfigureAwait(false));
            // The deployment's own identity: <asmv1:assembly><assemblyIdentity version="1.2.3.4" …/>.
            server = manifest.Root?.Elements().FirstOrDefault(e => e.Name.LocalName == "assemblyIdentity")
                         ?.Attribute("version")?.Value
                     ?? throw new InvalidDataException("배포 매니페스트에 버전이 없습니다.");
        }
        catch (Exception ex)
        {
            return new Result(UpdateCheckStatus.Failed, current, null, "배포 서버의 버전을 읽지 못했습니다: " + ex.Message);
        }

        if (current == null)
            return new Result(UpdateCheckStatus.NotDeployed, null, server, null);
        if (!Version.TryParse(current, out var installed) || !Version.TryParse(server, out var published))
            return new Result(UpdateCheckStatus.Failed, current, server, $"버전을 비교할 수 없습니다 ({current} / {server}).");
        return new Result(published > installed ? UpdateCheckStatus.UpdateAvailable : UpdateCheckStatus.UpToDate, current, server, null);
    }

    /// <summary>Hands the deployment to the ClickOnce installer, which updates and restarts the program.</summary>
    public static bool TryLaunchUpdate(out string? error)
    {
        error = null;
        if (!OperatingSystem.IsWindows())
        {
            error = "ClickOnce 업데이트는 Windows 에서만 실행할 수 있습니다.";
            return false;
        }
        try
        {
            Process.Start(new ProcessStartInfo("rundll32.exe", "dfshim.dll,ShOpenVerbApplication " + DeploymentUrl) { UseShellExecute = false });
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    static string? Env(string name) =>
        Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : null;
}
