using System.Text;
using GcsX.ViewModels;
using Xunit;

namespace GcsX.Tests;

public class LogAnalysisTests
{
    private static string DataPath(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

    /// <summary>Opens a log the way the program does (the view model parses off the UI thread, then posts to it) and waits for the load.</summary>
    private static Task<LogAnalysisViewModel> OpenAsync(string path) => HeadlessApp.Session.Dispatch(async () =>
    {
        var vm = new LogAnalysisViewModel(path);
        for (int i = 0; i < 500 && !vm.StatusText.StartsWith("Loaded") && !vm.HasError; i++) await Task.Delay(20);
        Assert.StartsWith("Loaded", vm.StatusText);
        return vm;
    }, CancellationToken.None);

    private static LogDiagnosticItem Finding(LogAnalysisViewModel vm, string category) => vm.Diagnostics.Single(d => d.Category == category);

    [Fact]
    public async Task Diagnostics_BatteryFailsafeLog_ReportsErrorAndLowCellsFirst_AndNoFalseFaults()
    {
        var vm = await OpenAsync(DataPath("flight.bin"));

        // The failsafe ERR record and the 10.1 V low point of a 3S pack (3.37 V a cell) lead the list.
        Assert.Equal(new[] { "오류 이벤트", "배터리" }, vm.Diagnostics.Take(2).Select(d => d.Category).ToArray());
        var err = Finding(vm, "오류 이벤트");
        Assert.Equal((DiagnosticSeverity.Problem, "오류 1건 기록됨"), (err.Severity, err.Message));
        Assert.Contains("FAILSAFE_BATT", err.Detail);
        var bat = Finding(vm, "배터리");
        Assert.Equal((DiagnosticSeverity.Warning, "최저 셀 전압 3.37V — 과방전 확인 필요"), (bat.Severity, bat.Message));
        Assert.Equal("10.10V ~ 12.00V (추정 3S, 셀당 최저 3.37V)", bat.Detail);

        // 14 satellites at HDOP 0.8 are fine; a log without VIBE/EKF messages is "no data", not a fault.
        Assert.Equal(DiagnosticSeverity.Ok, Finding(vm, "GPS").Severity);
        Assert.Equal(DiagnosticSeverity.Ok, Finding(vm, "GPS 품질").Severity);
        Assert.Equal(DiagnosticSeverity.NoData, Finding(vm, "진동").Severity);
        Assert.Equal(DiagnosticSeverity.NoData, Finding(vm, "EKF").Severity);
        Assert.Equal("문제 1 · 주의 1 · 정상 4", vm.DiagnosticsSummary);
    }

    [Fact]
    public async Task Diagnostics_CleanPartOfTheFlight_ReportsNothingWrong()
    {
        // The same flight cut at 20 s: before the failsafe, voltage still at 11.1 V or more.
        var path = Path.Combine(Path.GetTempPath(), $"gcsx-{Guid.NewGuid():N}.log");
        File.WriteAllLines(path, File.ReadAllLines(DataPath("flight.log"))
            .Where(l => l.StartsWith("FMT") || long.Parse(l.Split(',')[1]) < 20_000_000));
        try
        {
            var vm = await OpenAsync(path);

            Assert.Equal("이상 없음", vm.DiagnosticsSummary);
            Assert.DoesNotContain(vm.Diagnostics, d => d.Severity is DiagnosticSeverity.Problem or DiagnosticSeverity.Warning);
            Assert.Equal("기록된 오류 없음", Finding(vm, "오류 이벤트").Message);
            Assert.Equal("전압 정상 범위", Finding(vm, "배터리").Message);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task LogParameters_CompareWithFile_ShowsOnlyTheDifferingParameter()
    {
        var vm = await OpenAsync(DataPath("flight.bin"));
        Dictionary<string, string>? extracted = null;
        vm.RequestViewParametersAsync = p => { extracted = p; return Task.CompletedTask; };
        await HeadlessApp.Session.Dispatch(async () => { await vm.ViewParametersCommand.ExecuteAsync(null); return 0; }, CancellationToken.None);

        var pvm = new LogParametersViewModel(extracted!)
        {
            OpenFilePickerAsync = () => Task.FromResult<Stream?>(new MemoryStream(Encoding.UTF8.GetBytes("FRAME_CLASS,1\nBATT_LOW_VOLT,10.8\n"))),
        };
        Assert.Equal(4, pvm.GridParameters.Count);
        Assert.Equal(10.5f, pvm.GridParameters.Single(p => p.FullPath == "BATT_LOW_VOLT").Value);

        await pvm.LoadFromFileCommand.ExecuteAsync(null);
        pvm.ToggleFileFilterCommand.Execute(null);
        Assert.Equal(new[] { "BATT_LOW_VOLT" }, pvm.GridParameters.Select(p => p.FullPath).ToArray());

        // A search rebuilds the tree; the comparison with the file stays.
        pvm.SearchText = "BATT";
        Assert.Equal(new[] { "BATT_LOW_VOLT" }, pvm.GridParameters.Select(p => p.FullPath).ToArray());
    }
}
