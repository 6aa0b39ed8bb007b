using Bunit;
using DesktopPlanroom.Core.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

// The pages await real database and HTTP work; one test at a time keeps their timing steady on a
// small machine.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DesktopPlanroom.Tests;

/// <summary>
/// The program's services, wired and started as the host starts them, on a temporary data folder,
/// inside a bUnit context that renders the real pages.
/// </summary>
public sealed class TestApp : BunitContext
{
    static TestApp()
    {
        DefaultWaitTimeout = TimeSpan.FromSeconds(15);
    }

    public TestApp(string? dataFolder = null, Dictionary<string, string?>? settings = null)
    {
        DataFolder = dataFolder ?? Directory.CreateTempSubdirectory("dp-test-").FullName;
        Services.AddLogging();
        Services.AddSingleton<IConfiguration>(new ConfigurationBuilder().AddInMemoryCollection(settings ?? []).Build());
        WebViewHostProgram.WireupServices(Services);
        Services.AddSingleton(sp => new DatabaseService(sp.GetRequiredService<SeedDataService>(), DataFolder));
        JSInterop.Mode = JSRuntimeMode.Loose;
        WebViewHostProgram.Init(Services);
    }

    public string DataFolder { get; }

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>Runs SQL with $p0, $p1, ... parameters against the program's database; returns the last row id.</summary>
    public long Sql(string sql, params object?[] values)
    {
        using var connection = Get<DatabaseService>().OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = sql + "; SELECT last_insert_rowid();";
        for (int i = 0; i < values.Length; i++)
        {
            command.Parameters.AddWithValue($"$p{i}", values[i] ?? DBNull.Value);
        }
        return (long)command.ExecuteScalar()!;
    }

    public long AddProject(string name, string? number = null) =>
        Sql("INSERT INTO Projects (ProjectName, ProjectNumber) VALUES ($p0, $p1)", name, number);

    public long AddNote(long projectId, string title, DateTime? dueDate, bool completed = false) =>
        Sql("INSERT INTO ProjectNotes (ProjectId, Title, Content, DueDate, IsCompleted) VALUES ($p0, $p1, 'text', $p2, $p3)", projectId, title, dueDate, completed);
}

/// <summary>
/// bUnit's event helpers return before an async handler has finished; these wait for it, so each
/// step of a test sees the page its handler left. Being in the tests' own namespace, they are
/// chosen over bUnit's.
/// </summary>
public static class AwaitedEvents
{
    public static void Click(this AngleSharp.Dom.IElement element) => element.ClickAsync(new()).GetAwaiter().GetResult();

    public static void DoubleClick(this AngleSharp.Dom.IElement element) => element.DoubleClickAsync(new()).GetAwaiter().GetResult();

    public static void Change(this AngleSharp.Dom.IElement element, object? value) =>
        element.ChangeAsync(new Microsoft.AspNetCore.Components.ChangeEventArgs { Value = value }).GetAwaiter().GetResult();

    public static void Input(this AngleSharp.Dom.IElement element, object? value) =>
        element.InputAsync(new Microsoft.AspNetCore.Components.ChangeEventArgs { Value = value }).GetAwaiter().GetResult();

    public static void Submit(this AngleSharp.Dom.IElement element) => element.SubmitAsync().GetAwaiter().GetResult();

    public static void Blur(this AngleSharp.Dom.IElement element) => element.BlurAsync(new()).GetAwaiter().GetResult();

    public static void KeyDown(this AngleSharp.Dom.IElement element, Microsoft.AspNetCore.Components.Web.KeyboardEventArgs args) => element.KeyDownAsync(args).GetAwaiter().GetResult();

    public static void KeyUp(this AngleSharp.Dom.IElement element, Microsoft.AspNetCore.Components.Web.KeyboardEventArgs args) => element.KeyUpAsync(args).GetAwaiter().GetResult();

    public static void KeyPress(this AngleSharp.Dom.IElement element, Microsoft.AspNetCore.Components.Web.KeyboardEventArgs args) => element.KeyPressAsync(args).GetAwaiter().GetResult();
}
