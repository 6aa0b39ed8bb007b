/*
 * Exercises AI settings, the Chat page and the chat services against an in-process
 * OpenAI-compatible stub server. Each AI test starts the stub on a free loopback port, points the
 * TestApp's endpoint setting at the stub's /v1 path and stores a user API key. Replies are queued
 * on the stub before the page sends, and the requests the stub received are read back afterwards
 * to check keys, messages and tool_choice. The settings, tool and title tests use the services
 * directly, with no stub.
 */
using System.Text.Json;
using Bunit;
using DesktopPlanroom.Core.Services;
using DesktopPlanroom.Pages;
using DesktopPlanroom.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using OpenAI.Chat;
using OpenAiStub;

namespace DesktopPlanroom.Tests;

public class ChatTests
{
    [Fact]
    public async Task Ai_settings_key_turns_chat_on_and_clearing_turns_it_off()
    {
        using var app = new TestApp();
        var settings = app.Render<AiSettings>();
        // Saving a key flips the status text, and a freshly rendered Chat then shows its welcome
        // screen.
        settings.Find("#openai-key").Input("sk-mine");
        settings.Find("button.btn-primary").Click();
        settings.WaitForAssertion(() => Assert.Equal("AI is configured.", settings.Find(".ai-status").TextContent));
        var chat = app.Render<Chat>();
        chat.WaitForElement(".chat-welcome");

        // The outline button clears the key; Chat then shows a link to the AI settings page
        // instead.
        settings.Find("button.btn-outline-secondary").Click();
        settings.WaitForAssertion(() => Assert.Equal("AI is not configured.", settings.Find(".ai-status").TextContent));
        Assert.NotNull(app.Render<Chat>().Find(".chat-not-configured a[href='/settings/ai']"));

        // The web account's key counts too; the user's own key comes first.
        var appSettings = app.Get<AppSettingsService>();
        await appSettings.SetValueAsync(WebPublishService.AiApiKeySettingKey, "sk-web");
        Assert.True(await appSettings.IsAiConfiguredAsync());
        await appSettings.SetValueAsync(AppSettingsService.OpenAiApiKeySettingKey, "sk-mine");
        Assert.Equal("sk-mine", await appSettings.GetAiApiKeyAsync());
    }

    [Fact]
    public async Task Chat_answers_through_a_tool_and_keeps_reopens_and_deletes_the_conversation()
    {
        await using var ai = await StartAiAsync();
        using var app = NewApp(ai);
        var projectId = app.AddProject("Fire Station 9", "P-101");
        // The first queued reply is a tool call for the seeded project and the second is the final
        // text, so the page makes two requests.
        await QueueAsync(ai, new { toolCalls = new[] { new { id = "call_1", name = "get_project_overview", arguments = $"{{\"project_id\":{projectId}}}" } } });
        await QueueAsync(ai, new { content = "**Fire Station 9** bids Friday." });

        var chat = app.Render<Chat>();
        chat.WaitForElement("textarea").Input("Tell me about the fire station");
        chat.Find(".send-btn").Click();

        // Markdown bold is rendered as strong; the longer wait covers the two HTTP round trips to
        // the stub.
        chat.WaitForAssertion(() => Assert.Contains("<strong>Fire Station 9</strong> bids Friday.", chat.Markup), TimeSpan.FromSeconds(10));
        // The tool result also renders an overview card linking to the project's edit page.
        Assert.Equal($"/projects/{projectId}/edit", chat.Find(".overview-card").GetAttribute("href"));
        // The conversation is titled from the first user message.
        Assert.Equal("Tell me about the fire station", chat.Find(".conv-title").TextContent);
        var requests = await RequestsAsync(ai);
        Assert.Equal("sk-mine", requests[0].GetProperty("apiKey").GetString());
        // In the second request, message 3 follows the system prompt, the user message and the
        // assistant's tool call, and carries the tool's JSON answer.
        var toolAnswer = requests[1].GetProperty("body").GetProperty("messages")[3];
        Assert.Equal("call_1", toolAnswer.GetProperty("tool_call_id").GetString());
        Assert.Contains("\"projectNumber\":\"P-101\"", toolAnswer.GetProperty("content").GetString());

        // A null project filter with a limit of 50 lists every conversation; exactly one was
        // stored.
        var conversationId = (await app.Get<ChatService>().GetConversationsAsync(null, 50)).Single().Id;
        // Reopening by id rebuilds both messages and the overview card from saved data.
        var reopened = app.Render<Chat>(p => p.Add(c => c.ConversationId, conversationId));
        reopened.WaitForAssertion(() => Assert.Single(reopened.FindAll(".overview-card")));
        Assert.Equal(2, reopened.FindAll(".chat-message").Count);
        // Deleting from the open conversation empties the sidebar and the message list.
        reopened.Find(".conv-delete").Click();
        reopened.WaitForAssertion(() => Assert.Empty(reopened.FindAll(".conversation-item")));
        Assert.Empty(reopened.FindAll(".chat-message"));
    }

    [Fact]
    public async Task Chat_about_a_project_sends_its_context_and_a_failing_call_shows_an_error()
    {
        await using var ai = await StartAiAsync();
        using var app = NewApp(ai);
        var projectId = (int)app.AddProject("Clinic", "P-7");

        // The project id comes in through the query string, so navigation has to happen before the
        // page renders.
        app.Get<NavigationManager>().NavigateTo($"/chat?projectId={projectId}");
        var chat = app.Render<Chat>();
        chat.WaitForAssertion(() => Assert.Contains("Chatting about: Clinic (P-7)", chat.Find(".project-context-banner").TextContent));
        chat.Find("textarea").Input("When is the bid?");
        chat.Find(".send-btn").Click();

        // Nothing is queued, so the stub fails the call; the page shows an error message that
        // includes the stub's reason.
        chat.WaitForAssertion(() => Assert.Contains("I encountered an error", chat.FindAll(".assistant-message").Single().TextContent), TimeSpan.FromSeconds(10));
        Assert.Contains("no reply queued", chat.Find(".assistant-message").TextContent);
        // The conversation is stored against the project.
        Assert.Equal(projectId, (await app.Get<ChatService>().GetConversationsAsync(projectId, 50)).Single().Project!.Id);
        // Message 0 of the only request is the system prompt, which lists the project's details.
        var prompt = (await RequestsAsync(ai)).Single().GetProperty("body").GetProperty("messages")[0].GetProperty("content").GetString();
        Assert.Contains("- Project Name: Clinic", prompt);
    }

    [Fact]
    public async Task A_reply_pending_when_new_chat_is_pressed_is_kept_in_its_own_conversation()
    {
        await using var ai = await StartAiAsync();
        using var app = NewApp(ai);
        await QueueAsync(ai, new { content = "Friday." });
        // The eval call (assumed to be the page's scroll) is set up without a result, so the send
        // stays suspended there until SetVoidResult is called.
        var scroll = app.JSInterop.SetupVoid("eval", _ => true);
        var chat = app.Render<Chat>();
        chat.WaitForElement("textarea").Input("When is the bid?");

        // Not awaited, so the test can press New Chat while the send is still pending.
        var sending = chat.Find(".send-btn").ClickAsync(new());
        Assert.True(SpinWait.SpinUntil(() => scroll.Invocations.Count > 0, TimeSpan.FromSeconds(10)));
        chat.Find(".sidebar-header button").Click();
        scroll.SetVoidResult();
        await sending;

        // The page shows the new, empty chat, while the stored conversation still receives both
        // the user message and the reply.
        Assert.Empty(chat.FindAll(".chat-message"));
        var chats = app.Get<ChatService>();
        var conversation = (await chats.GetConversationAsync((await chats.GetConversationsAsync(null, 50)).Single().Id))!;
        Assert.Equal(["user", "assistant"], conversation.Messages.Select(m => m.Role));
    }

    [Fact]
    public async Task After_the_last_tool_round_the_model_must_answer_in_text()
    {
        await using var ai = await StartAiAsync();
        using var app = NewApp(ai);
        await QueueAsync(ai, new { toolCalls = new[] { new { id = "c", name = "get_reminders", arguments = "{}" } } });
        await QueueAsync(ai, new { content = "Nothing is overdue." });

        // With the final argument set to 1, one round of tool calls is allowed before the model
        // must answer in text.
        var reply = await app.Get<AiService>().SendChatMessageAsync([new UserChatMessage("Reminders?")], app.Get<AiChatToolsService>(), "prompt", 1);

        Assert.Equal("Nothing is overdue.", reply.Content);
        // The reply reports the single tool call that was made along the way.
        Assert.Single(reply.ToolCalls);
        var requests = await RequestsAsync(ai);
        // The first request leaves tool_choice unset; the one after the last tool round sets it to
        // "none".
        Assert.False(requests[0].GetProperty("body").TryGetProperty("tool_choice", out _));
        Assert.Equal("none", requests[1].GetProperty("body").GetProperty("tool_choice").GetString());
    }

    [Fact]
    public async Task Tools_answer_from_the_database_with_their_arguments_and_report_bad_calls()
    {
        using var app = new TestApp();
        var today = DateTime.Today;
        var library = app.AddProject("Library", "P-1");
        var clinic = app.AddProject("Clinic", "P-2");
        // Library bids in 3 days and Clinic in 30, so only Library falls inside a one-week window.
        app.Sql("UPDATE Projects SET BidDate = $p0 WHERE Id = $p1", today.AddDays(3), library);
        app.Sql("UPDATE Projects SET BidDate = $p0 WHERE Id = $p1", today.AddDays(30), clinic);
        app.AddNote(library, "Overdue RFI", today.AddDays(-1));
        app.AddNote(clinic, "Next week", today.AddDays(7));
        var contact = app.Sql("INSERT INTO Contacts (CompanyName, City, Phone1) VALUES ('Bright Electric', 'Salem', '555-0100')");
        var tools = app.Get<AiChatToolsService>();
        // Parses the JSON string returned by a tool so that fields can be read.
        async Task<JsonElement> Run(string name, string args) => JsonDocument.Parse(await tools.ExecuteToolAsync(name, args)).RootElement;
        static IEnumerable<string?> Names(JsonElement list, string field) => list.EnumerateArray().Select(e => e.GetProperty(field).GetString());

        var week = await Run("search_projects", $"{{\"bid_date_from\":\"{today:yyyy-MM-dd}\",\"bid_date_to\":\"{today.AddDays(6):yyyy-MM-dd}\"}}");
        Assert.Equal(["Library"], Names(week.GetProperty("projects"), "projectName"));
        // A query matches the project number as well as the name.
        Assert.Equal(["Clinic"], Names((await Run("search_projects", "{\"query\":\"P-2\"}")).GetProperty("projects"), "projectName"));
        // Only the note dated yesterday counts as overdue.
        Assert.Equal(["Overdue RFI"], Names((await Run("get_reminders", "{\"overdue_only\":true}")).GetProperty("reminders"), "title"));
        Assert.Equal(["Next week"], Names((await Run("get_reminders", $"{{\"project_id\":{clinic}}}")).GetProperty("reminders"), "title"));
        // Contact search ignores case.
        Assert.Equal(["Bright Electric"], Names((await Run("search_contacts", "{\"query\":\"electric\"}")).GetProperty("contacts"), "companyName"));
        var card = (await Run("get_contact_overview", $"{{\"contact_id\":{contact}}}")).GetProperty("displayCard");
        Assert.Equal(("contact", "Salem", $"/contacts/edit/{contact}"), (card.GetProperty("type").GetString(), card.GetProperty("subtitle").GetString(), card.GetProperty("link").GetString()));

        // An unknown tool name, a missing argument, an id that does not exist and an unparseable
        // date each come back as JSON with an error field rather than as an exception.
        Assert.Contains("Unknown tool", (await Run("drop_tables", "{}")).GetProperty("error").GetString());
        Assert.Contains("project_id", (await Run("get_project_overview", "{}")).GetProperty("error").GetString());
        Assert.Contains("999", (await Run("get_contact_overview", "{\"contact_id\":999}")).GetProperty("error").GetString());
        Assert.True((await Run("search_projects", "{\"bid_date_from\":\"next week\"}")).TryGetProperty("error", out _));
    }

    [Fact]
    public void Titles_come_from_the_first_message_cut_at_a_word()
    {
        using var app = new TestApp();
        var chats = app.Get<ChatService>();

        // Line breaks and runs of spaces collapse to one space and the ends are trimmed.
        Assert.Equal("Bid dates for the library", chats.GenerateTitle("  Bid dates\nfor the   library "));
        // The cut keeps whole words up to "fire" (44 characters) and appends "...".
        Assert.Equal("Which electrical contractors bid on the fire...", chats.GenerateTitle("Which electrical contractors bid on the fire station last spring?"));
        // A message that is only whitespace gets the default title.
        Assert.Equal("New Chat", chats.GenerateTitle(" \n "));
    }

    /// <summary>
    /// Port 0 lets the OS choose a free port; ai.Urls then reports the bound address. Internal so
    /// other test classes can reuse the helpers.
    /// </summary>
    internal static async Task<WebApplication> StartAiAsync()
    {
        var server = OpenAiServer.Build(["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        return server;
    }

    /// <summary>
    /// Points the app's AI endpoint at the stub and stores "sk-mine" as the user's key, which the
    /// tests expect to see as apiKey in recorded requests.
    /// </summary>
    internal static TestApp NewApp(WebApplication ai)
    {
        var app = new TestApp(settings: new() { [AiService.EndpointConfigurationKey] = ai.Urls.First() + "/v1" });
        app.Get<AppSettingsService>().SetValueAsync(AppSettingsService.OpenAiApiKeySettingKey, "sk-mine").GetAwaiter().GetResult();
        return app;
    }

    /// <summary>
    /// Posts the reply object unchanged to the stub; the tests expect queued replies to be used in
    /// the order they were posted.
    /// </summary>
    internal static async Task QueueAsync(WebApplication ai, object reply)
    {
        using var http = new HttpClient();
        (await http.PostAsJsonAsync(ai.Urls.First() + "/test/replies", reply)).EnsureSuccessStatusCode();
    }

    /// <summary>
    /// Returns every request the stub recorded, each with an apiKey and the JSON body that was
    /// sent.
    /// </summary>
    internal static async Task<JsonElement[]> RequestsAsync(WebApplication ai)
    {
        using var http = new HttpClient();
        return (await http.GetFromJsonAsync<JsonElement[]>(ai.Urls.First() + "/test/requests"))!;
    }
}
