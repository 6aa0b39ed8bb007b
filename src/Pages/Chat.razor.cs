/*
 * Renders an AI chat page with a sidebar of stored conversations, an optional project banner, the
 * message list with related cards, and an input box. OnInitializedAsync loads the configuration
 * flag and the conversation list, and OnParametersSetAsync then opens the routed conversation or
 * loads a project context. SendMessage stores the user turn through ChatService and sends the user
 * and assistant history plus a system prompt to AiService. It then stores the reply with its tool
 * calls as JSON and caches the returned cards by message id. Reopening a conversation rebuilds
 * those cards by re-running the overview tools recorded in that JSON, and the fields messages,
 * currentConversationId, currentProject and displayCards carry state between the handlers and the
 * render methods.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using DesktopPlanroom.Core.Models;
using DesktopPlanroom.Core.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using OpenAI.Chat;

namespace DesktopPlanroom.Pages;

/// <summary>
/// Both routes reach this component; on plain /chat ConversationId stays 0, which
/// OnParametersSetAsync treats as no conversation to open.
/// </summary>
[Route("/chat")]
[Route("/chat/{ConversationId:int}")]
public class Chat : ComponentBase
{
    /// <summary>
    /// Added as an attribute to every element built here so the scoped styles match; the literal
    /// markup strings below embed the same attribute text, so they must change together with this
    /// constant.
    /// </summary>
    private const string CssScope = "b-o6w53cds3h";

    [Inject] private IJSRuntime JSRuntime { get; set; } = null!;
    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private AppSettingsService AppSettingsService { get; set; } = null!;
    [Inject] private ContactService ContactService { get; set; } = null!;
    [Inject] private ProjectService ProjectService { get; set; } = null!;
    [Inject] private AiChatToolsService ToolsService { get; set; } = null!;
    [Inject] private AiService AiService { get; set; } = null!;
    [Inject] private ChatService ChatService { get; set; } = null!;
    
    /// <summary>
    /// Filled from the route segment; 0 when the URL has none.
    /// </summary>
    [Parameter] public int ConversationId { get; set; }
    /// <summary>
    /// Read from the query string, so /chat?ProjectId=7 opens the page with project 7 as the chat
    /// context.
    /// </summary>
    [SupplyParameterFromQuery] public int? ProjectId { get; set; }
    
    /// <summary>
    /// The sidebar list, null until OnInitializedAsync has loaded it, and reloaded after every
    /// create, send and delete so titles and dates follow the store.
    /// </summary>
    private List<ChatConversation>? conversations;
    /// <summary>
    /// Messages of the open conversation, null when none is open; this same list is the history
    /// BuildChatMessages sends to the model.
    /// </summary>
    private List<DbChatMessage>? messages;
    /// <summary>
    /// 0 means no conversation is open yet; SendMessage creates one on the first send and stores
    /// its id here.
    /// </summary>
    private int currentConversationId = 0;
    /// <summary>
    /// Drives the banner and the project section of the system prompt; LoadConversation replaces it
    /// with the loaded conversation's project.
    /// </summary>
    private Project? currentProject;
    
    private bool isAiConfigured = false;
    /// <summary>
    /// Blocks a second send while a reply is pending and disables the textarea and send button
    /// during that time.
    /// </summary>
    private bool isProcessing = false;
    private string processingStatus = "";
    private string inputMessage = "";
    private ElementReference messagesContainer;
    private bool shouldPreventDefault = false;
    /// <summary>
    /// Cards keyed by DbChatMessage.Id and drawn above that assistant message;
    /// ParseDisplayCardsAsync fills it after a send, LoadDisplayCardsForMessages fills it after a
    /// load, and it is cleared whenever the open conversation is replaced.
    /// </summary>
    private Dictionary<int, List<DisplayCard>> displayCards = new();

    /// <summary>
    /// Sequence numbers are fixed literals tied to each code position, never computed, because
    /// render diffing matches frames by them; they continue across the helper methods so every
    /// position keeps its own number, and reusing one inside a loop is expected.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "chat-container");
        builder.AddAttribute(2, CssScope);

        RenderSidebar(builder);

        builder.AddMarkupContent(51, "\r\n\r\n    ");
        builder.OpenElement(52, "div");
        builder.AddAttribute(53, "class", "chat-main");
        builder.AddAttribute(54, CssScope);

        // Without AI settings only the static notice renders, so the banner, message list and
        // input area, and with them every send path, are unreachable.
        if (!isAiConfigured)
        {
            builder.AddMarkupContent(55,
                "<div class=\"chat-not-configured\" b-o6w53cds3h><span class=\"oi oi-warning\" b-o6w53cds3h></span>\r\n" +
                "                <h4 b-o6w53cds3h>AI Not Configured</h4>\r\n" +
                "                <p b-o6w53cds3h>Please configure your AI settings to use the chat feature.</p>\r\n" +
                "                <a href=\"/settings/ai\" class=\"btn btn-primary\" b-o6w53cds3h>Configure AI Settings</a></div>");
        }
        else
        {
            RenderProjectBanner(builder);
            RenderMessages(builder);
            RenderInputArea(builder);
        }

        // Closes chat-main, then chat-container; every OpenElement in the helpers is balanced by
        // its own CloseElement.
        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderSidebar(RenderTreeBuilder builder)
    {
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "chat-sidebar");
        builder.AddAttribute(5, CssScope);

        builder.OpenElement(6, "div");
        builder.AddAttribute(7, "class", "sidebar-header");
        builder.AddAttribute(8, CssScope);
        builder.AddMarkupContent(9, "<h5 b-o6w53cds3h>Conversations</h5>\r\n            ");
        builder.OpenElement(10, "button");
        builder.AddAttribute(11, "class", "btn btn-sm btn-primary");
        builder.AddAttribute(12, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StartNewConversation));
        builder.AddAttribute(13, "title", "New Chat");
        builder.AddAttribute(14, CssScope);
        builder.AddMarkupContent(15, "<span class=\"oi oi-plus\" b-o6w53cds3h></span>");
        builder.CloseElement();
        builder.CloseElement();

        builder.AddMarkupContent(16, "\r\n        \r\n        ");
        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "conversation-list");
        builder.AddAttribute(19, CssScope);

        // Before the first load finishes the list container renders empty.
        if (conversations != null)
        {
            foreach (var conv in conversations)
            {
                builder.OpenElement(20, "div");
                // A new, unsaved chat has id 0, which matches no stored conversation, so no item
                // is marked active.
                builder.AddAttribute(21, "class", "conversation-item " + (conv.Id == currentConversationId ? "active" : ""));
                builder.AddAttribute(22, CssScope);

                builder.OpenElement(23, "div");
                builder.AddAttribute(24, "class", "conv-content");
                // C# gives each foreach iteration its own conv, so every item's lambda loads its
                // own id.
                builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => LoadConversation(conv.Id)));
                builder.AddAttribute(26, CssScope);

                builder.OpenElement(27, "div");
                builder.AddAttribute(28, "class", "conv-title");
                builder.AddAttribute(29, CssScope);
                builder.AddContent(30, conv.Title);
                builder.CloseElement();

                builder.AddMarkupContent(31, "\r\n                            ");
                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "conv-meta");
                builder.AddAttribute(34, CssScope);
                if (conv.Project != null)
                {
                    builder.OpenElement(35, "span");
                    builder.AddAttribute(36, "class", "badge bg-info");
                    builder.AddAttribute(37, CssScope);
                    builder.AddContent(38, conv.Project.ProjectNumber);
                    builder.CloseElement();
                }
                builder.OpenElement(39, "span");
                builder.AddAttribute(40, "class", "conv-date");
                builder.AddAttribute(41, CssScope);
                // Only the abbreviated month and the day are shown, formatted with the current
                // culture.
                builder.AddContent(42, conv.UpdatedAt.ToString("MMM d"));
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();

                builder.AddMarkupContent(43, "\r\n                        ");
                builder.OpenElement(44, "button");
                builder.AddAttribute(45, "class", "btn btn-sm btn-link conv-delete");
                builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteConversation(conv.Id)));
                // Keeps the delete click from bubbling past this button to the elements that
                // enclose it.
                builder.AddEventStopPropagationAttribute(47, "onclick", true);
                builder.AddAttribute(48, "title", "Delete conversation");
                builder.AddAttribute(49, CssScope);
                builder.AddMarkupContent(50, "<span class=\"oi oi-trash\" b-o6w53cds3h></span>");
                builder.CloseElement();

                builder.CloseElement();
            }
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderProjectBanner(RenderTreeBuilder builder)
    {
        // No banner at all when no project context is set.
        if (currentProject == null)
            return;

        builder.OpenElement(56, "div");
        builder.AddAttribute(57, "class", "project-context-banner");
        builder.AddAttribute(58, CssScope);
        builder.AddMarkupContent(59, "<span class=\"oi oi-folder\" b-o6w53cds3h></span>\r\n                    ");

        builder.OpenElement(60, "span");
        builder.AddAttribute(61, CssScope);
        builder.AddContent(62, "Chatting about: ");
        builder.OpenElement(63, "strong");
        builder.AddAttribute(64, CssScope);
        builder.AddContent(65, currentProject.ProjectName);
        builder.CloseElement();
        builder.AddContent(66, " (");
        builder.AddContent(67, currentProject.ProjectNumber);
        builder.AddContent(68, ")");
        builder.CloseElement();

        builder.AddMarkupContent(69, "\r\n                    ");
        builder.OpenElement(70, "button");
        builder.AddAttribute(71, "class", "btn btn-sm btn-link");
        builder.AddAttribute(72, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearProjectContext));
        builder.AddAttribute(73, "title", "Clear project context");
        builder.AddAttribute(74, CssScope);
        builder.AddMarkupContent(75, "<span class=\"oi oi-x\" b-o6w53cds3h></span>");
        builder.CloseElement();

        builder.CloseElement();
    }

    private void RenderMessages(RenderTreeBuilder builder)
    {
        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "chat-messages");
        builder.AddAttribute(78, CssScope);
        // Stores the rendered container element in messagesContainer on each render.
        builder.AddElementReferenceCapture(79, value => messagesContainer = value);

        if (messages != null && messages.Any())
        {
            // Messages with any role other than user or assistant are skipped here, even though
            // they stay in the list.
            foreach (var message in messages.Where(m => m.Role == "user" || m.Role == "assistant"))
            {
                // Cards go before the assistant bubble they belong to; a message with no entry, or
                // an empty list, shows none.
                if (message.Role == "assistant" && displayCards.TryGetValue(message.Id, out var cards) && cards.Any())
                {
                    RenderDisplayCards(builder, cards);
                }

                var isUser = message.Role == "user";

                builder.OpenElement(114, "div");
                builder.AddAttribute(115, "class", "chat-message " + (isUser ? "user-message" : "assistant-message"));
                builder.AddAttribute(116, CssScope);

                builder.OpenElement(117, "div");
                builder.AddAttribute(118, "class", "message-avatar");
                builder.AddAttribute(119, CssScope);
                builder.OpenElement(120, "span");
                builder.AddAttribute(121, "class", "oi " + (isUser ? "oi-person" : "oi-bolt"));
                builder.AddAttribute(122, CssScope);
                builder.CloseElement();
                builder.CloseElement();

                builder.AddMarkupContent(123, "\r\n                            ");
                builder.OpenElement(124, "div");
                builder.AddAttribute(125, "class", "message-content");
                builder.AddAttribute(126, CssScope);
                if (message.Role == "assistant")
                {
                    builder.OpenElement(127, "div");
                    builder.AddAttribute(128, "class", "message-text");
                    builder.AddAttribute(129, CssScope);
                    // Assistant text is rendered as raw markup. That only works because
                    // FormatMessageContent HTML-encodes it first, leaving <br> and <strong> as the
                    // only tags. For example, "**Due** a<b\n" becomes "<strong>Due</strong>
                    // a&lt;b<br>".
                    builder.AddContent(130, new MarkupString(FormatMessageContent(message.Content)));
                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(131, "div");
                    builder.AddAttribute(132, "class", "message-text");
                    builder.AddAttribute(133, CssScope);
                    // User text goes in as plain content, so Blazor encodes it and no bold or
                    // line-break formatting applies.
                    builder.AddContent(134, message.Content);
                    builder.CloseElement();
                }
                builder.OpenElement(135, "div");
                builder.AddAttribute(136, "class", "message-time");
                builder.AddAttribute(137, CssScope);
                // Only the time of day is shown, with no date.
                builder.AddContent(138, message.CreatedAt.ToString("h:mm tt"));
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
            }
        }
        else if (currentConversationId == 0)
        {
            // The welcome panel appears only when no conversation is open; an opened conversation
            // with no messages leaves the container empty.
            RenderWelcome(builder);
        }

        builder.CloseElement();
    }

    private void RenderDisplayCards(RenderTreeBuilder builder, List<DisplayCard> cards)
    {
        builder.OpenElement(80, "div");
        builder.AddAttribute(81, "class", "display-cards-container");
        builder.AddAttribute(82, CssScope);
        builder.AddMarkupContent(83, "<div class=\"display-cards-caption\" b-o6w53cds3h>Related to this answer:</div>\r\n                                ");

        builder.OpenElement(84, "div");
        builder.AddAttribute(85, "class", "display-cards");
        builder.AddAttribute(86, CssScope);

        foreach (var card in cards)
        {
            builder.OpenElement(87, "a");
            // The whole card is a link to card.Link.
            builder.AddAttribute(88, "href", card.Link);
            builder.AddAttribute(89, "class", "overview-card");
            builder.AddAttribute(90, CssScope);

            builder.OpenElement(91, "div");
            // card.Type doubles as a CSS class; the icon is a folder for "project" and a people
            // icon for every other type.
            builder.AddAttribute(92, "class", "overview-card-icon " + card.Type);
            builder.AddAttribute(93, CssScope);
            builder.OpenElement(94, "span");
            builder.AddAttribute(95, "class", "oi " + (card.Type == "project" ? "oi-folder" : "oi-people"));
            builder.AddAttribute(96, CssScope);
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(97, "\r\n                                            ");
            builder.OpenElement(98, "div");
            builder.AddAttribute(99, "class", "overview-card-info");
            builder.AddAttribute(100, CssScope);

            builder.OpenElement(101, "div");
            builder.AddAttribute(102, "class", "overview-card-title");
            builder.AddAttribute(103, CssScope);
            builder.AddContent(104, card.Title);
            builder.CloseElement();

            // The subtitle row is left out entirely when the subtitle is null or empty.
            if (!string.IsNullOrEmpty(card.Subtitle))
            {
                builder.OpenElement(105, "div");
                builder.AddAttribute(106, "class", "overview-card-subtitle");
                builder.AddAttribute(107, CssScope);
                builder.AddContent(108, card.Subtitle);
                builder.CloseElement();
            }

            builder.OpenElement(109, "div");
            builder.AddAttribute(110, "class", "overview-card-details");
            builder.AddAttribute(111, CssScope);
            // Null and empty details are dropped before joining, so ["Open", "", "Austin"] shows
            // as "Open • Austin".
            builder.AddContent(112, string.Join(" • ", card.Details.Where(d => !string.IsNullOrEmpty(d))));
            builder.CloseElement();

            builder.CloseElement();

            builder.AddMarkupContent(113, "\r\n                                            <span class=\"oi oi-chevron-right\" b-o6w53cds3h></span>");
            builder.CloseElement();
        }

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderWelcome(RenderTreeBuilder builder)
    {
        builder.OpenElement(139, "div");
        builder.AddAttribute(140, "class", "chat-welcome");
        builder.AddAttribute(141, CssScope);
        builder.AddMarkupContent(142, "<span class=\"oi oi-chat\" b-o6w53cds3h></span>\r\n                        ");
        builder.AddMarkupContent(143, "<h4 b-o6w53cds3h>Welcome to AI Chat</h4>\r\n                        ");
        builder.AddMarkupContent(144, "<p b-o6w53cds3h>Ask me anything about your projects, contacts, or documents.</p>\r\n                        ");

        builder.OpenElement(145, "div");
        builder.AddAttribute(146, "class", "example-prompts");
        builder.AddAttribute(147, CssScope);

        builder.OpenElement(148, "button");
        builder.AddAttribute(149, "class", "btn btn-outline-secondary btn-sm");
        // Example prompts only fill the input box; the user still has to send.
        builder.AddAttribute(150, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPrompt("What projects are bidding this week?")));
        builder.AddAttribute(151, CssScope);
        builder.AddMarkupContent(152, "\r\n                                What projects are bidding this week?\r\n                            ");
        builder.CloseElement();

        builder.AddMarkupContent(153, "\r\n                            ");
        builder.OpenElement(154, "button");
        builder.AddAttribute(155, "class", "btn btn-outline-secondary btn-sm");
        builder.AddAttribute(156, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPrompt("Show me overdue reminders")));
        builder.AddAttribute(157, CssScope);
        builder.AddMarkupContent(158, "\r\n                                Show me overdue reminders\r\n                            ");
        builder.CloseElement();

        builder.AddMarkupContent(159, "\r\n                            ");
        builder.OpenElement(160, "button");
        builder.AddAttribute(161, "class", "btn btn-outline-secondary btn-sm");
        builder.AddAttribute(162, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetPrompt("Find contacts in electrical trade")));
        builder.AddAttribute(163, CssScope);
        builder.AddMarkupContent(164, "\r\n                                Find contacts in electrical trade\r\n                            ");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    private void RenderInputArea(RenderTreeBuilder builder)
    {
        builder.OpenElement(165, "div");
        builder.AddAttribute(166, "class", "chat-input-area");
        builder.AddAttribute(167, CssScope);

        // Shows processingStatus, which SendMessage moves from "Sending..." to "Thinking..." and
        // clears in its finally block.
        if (isProcessing)
        {
            builder.OpenElement(168, "div");
            builder.AddAttribute(169, "class", "processing-indicator");
            builder.AddAttribute(170, CssScope);
            builder.AddMarkupContent(171, "<div class=\"spinner-border spinner-border-sm\" role=\"status\" b-o6w53cds3h></div>\r\n                        ");
            builder.OpenElement(172, "span");
            builder.AddAttribute(173, CssScope);
            builder.AddContent(174, processingStatus);
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(175, "div");
        builder.AddAttribute(176, "class", "input-row");
        builder.AddAttribute(177, CssScope);

        builder.OpenElement(178, "textarea");
        builder.AddAttribute(179, "class", "form-control");
        builder.AddAttribute(180, "rows", "2");
        builder.AddAttribute(181, "placeholder", "Type your message...");
        builder.AddAttribute(182, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
        // The browser reads this flag from the last render, not from the running handler, so it
        // comes too late for the Enter that sends; the keypress script after the other attributes
        // keeps that Enter from adding a newline in the browser itself. Shift+Enter still inserts
        // a newline.
        builder.AddEventPreventDefaultAttribute(183, "onkeydown", shouldPreventDefault);
        builder.AddAttribute(184, "disabled", isProcessing);
        builder.AddAttribute(185, "value", BindConverter.FormatValue(inputMessage));
        // Each keystroke writes the text into inputMessage, turning null into "", so the send
        // button's disabled state tracks the text.
        builder.AddAttribute(186, "oninput", EventCallback.Factory.CreateBinder(this, value => inputMessage = value ?? "", inputMessage));
        // Marks "value" as the attribute that the element's own input updates, pairing it with the
        // binder above for two-way binding.
        builder.SetUpdatesAttributeName("value");
        builder.AddAttribute(187, CssScope);
        builder.AddAttribute(195, "onkeypress",
            "if (event.key === 'Enter' && !event.shiftKey) event.preventDefault()");
        builder.CloseElement();

        builder.AddMarkupContent(188, "\r\n                    ");
        builder.OpenElement(189, "button");
        builder.AddAttribute(190, "class", "btn btn-primary send-btn");
        builder.AddAttribute(191, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, SendMessage));
        // Uses the same condition as SendMessage's guard, so the button is disabled exactly when a
        // send would return early.
        builder.AddAttribute(192, "disabled", isProcessing || string.IsNullOrWhiteSpace(inputMessage));
        builder.AddAttribute(193, CssScope);
        builder.AddMarkupContent(194, "<span class=\"oi oi-arrow-right\" b-o6w53cds3h></span>");
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Runs once per component instance; moving between /chat and /chat/{id} reuses the instance,
    /// so only OnParametersSetAsync runs then and the settings flag is not re-read.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        isAiConfigured = await AppSettingsService.IsAiConfiguredAsync();
        await LoadConversations();
    }

    /// <summary>
    /// A routed conversation id wins over ProjectId. When the id equals the open conversation, as
    /// after LoadConversation rewrites the URL itself, nothing reloads. ProjectId is only used when
    /// no new conversation is routed and it differs from the current project.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        // Load existing conversation if ConversationId is specified
        if (ConversationId > 0 && ConversationId != currentConversationId)
        {
            await LoadConversation(ConversationId);
        }
        // Load project context if ProjectId is specified
        else if (ProjectId.HasValue && ProjectId != currentProject?.Id)
        {
            currentProject = await ProjectService.GetProjectByIdAsync(ProjectId.Value);
        }
    }

    /// <summary>
    /// Passes null for the project filter and 50 as the second argument, so every conversation
    /// shares one list.
    /// </summary>
    private async Task LoadConversations()
    {
        // Load all conversations, not filtered by project
        conversations = await ChatService.GetConversationsAsync(null, 50);
    }

    /// <summary>
    /// An unknown id leaves the page unchanged and does not navigate. Otherwise the loaded message
    /// list becomes messages, so later sends append to it, and cards are cleared before they are
    /// rebuilt so none from the previous conversation remain.
    /// </summary>
    private async Task LoadConversation(int conversationId)
    {
        var conversation = await ChatService.GetConversationAsync(conversationId);
        if (conversation != null)
        {
            currentConversationId = conversation.Id;
            messages = conversation.Messages;
            currentProject = conversation.Project;
            displayCards.Clear();
            
            // Load display cards from tool calls in messages
            await LoadDisplayCardsForMessages();
            
            // Update URL without reload
            Navigation.NavigateTo($"/chat/{conversationId}", forceLoad: false, replace: true);
            
            // Renders before scrolling so the new messages are in the DOM by the time the scroll
            // script runs.
            StateHasChanged();
            await ScrollToBottom();
        }
    }

    /// <summary>
    /// Only resets view state; nothing is stored until the first message is sent. A ProjectId from
    /// the query keeps the current project so the next conversation is created under it.
    /// </summary>
    private Task StartNewConversation()
    {
        currentConversationId = 0;
        messages = null;
        if (!ProjectId.HasValue)
        {
            currentProject = null;
        }
        Navigation.NavigateTo("/chat", forceLoad: false, replace: true);
        inputMessage = "";
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Also clears ProjectId so the HasValue checks in OnParametersSetAsync and
    /// StartNewConversation stop seeing it until parameters are supplied again; it changes only
    /// later system prompts, not the stored conversation.
    /// </summary>
    private void ClearProjectContext()
    {
        currentProject = null;
        ProjectId = null;
    }
    
    /// <summary>
    /// Deletes first and then reloads the sidebar; the open view resets only when the deleted
    /// conversation is the one being shown, and other open conversations stay as they are.
    /// </summary>
    private async Task DeleteConversation(int conversationId)
    {
        await ChatService.DeleteConversationAsync(conversationId);
        await LoadConversations();
        
        if (currentConversationId == conversationId)
        {
            currentConversationId = 0;
            messages = null;
            displayCards.Clear();
            Navigation.NavigateTo("/chat", forceLoad: false, replace: true);
        }
    }

    private void SetPrompt(string prompt)
    {
        inputMessage = prompt;
    }
    
    /// <summary>
    /// Enter without Shift sends; any other key just clears the flag so the next render does not
    /// block typing.
    /// </summary>
    private async Task HandleKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter" && !e.ShiftKey)
        {
            shouldPreventDefault = true;
            await SendMessage();
            shouldPreventDefault = false;
        }
        else
        {
            shouldPreventDefault = false;
        }
    }

    private async Task SendMessage()
    {
        // Both the Enter key and the button come through here, so this guard alone stops empty or
        // overlapping sends.
        if (string.IsNullOrWhiteSpace(inputMessage) || isProcessing)
            return;

        isProcessing = true;
        processingStatus = "Sending...";
        
        // The text is moved out before any await so the box empties at once and later typing
        // cannot change what gets sent.
        var userMessage = inputMessage;
        inputMessage = "";

        try
        {
            // Create conversation if needed
            if (currentConversationId == 0)
            {
                // The title comes from the first message of the conversation only.
                var title = ChatService.GenerateTitle(userMessage);
                // The project link is fixed when the conversation is created, from whatever
                // context is set at that moment.
                var conversation = await ChatService.CreateConversationAsync(title, currentProject?.Id);
                currentConversationId = conversation.Id;
                messages = new List<DbChatMessage>();
                await LoadConversations();
            }

            // The reply belongs to this conversation even if another one is opened, or a new chat
            // started, while it is pending.
            var conversationId = currentConversationId;

            // Save user message
            var savedUserMsg = await ChatService.AddMessageAsync(conversationId, "user", userMessage);
            // messages is non-null here because it is either the list LoadConversation set or the
            // new list created just above.
            messages!.Add(savedUserMsg);
            StateHasChanged();
            await ScrollToBottom();

            // Get AI response (may use tools)
            processingStatus = "Thinking...";
            StateHasChanged();
            
            // Built after the user turn was added, so the history ends with the new message.
            var chatMessages = BuildChatMessages();
            var systemPrompt = BuildSystemPrompt();
            
            var aiResponse = await AiService.SendChatMessageAsync(
                chatMessages,
                ToolsService,
                systemPrompt,
                10);

            // Save assistant message with its tool calls
            var toolCallsJson = aiResponse.ToolCalls.Any() 
                ? JsonSerializer.Serialize(aiResponse.ToolCalls.Select(tc => new ChatToolCall
                {
                    Id = tc.Id,
                    Name = tc.Name,
                    Arguments = tc.Arguments
                }))
                : null;

            // The stored JSON is what LoadDisplayCardsForMessages reads when the conversation is
            // reopened; it stays null when no tool was called.
            var savedAssistantMsg = await ChatService.AddMessageAsync(
                conversationId, 
                "assistant", 
                aiResponse.Content,
                toolCallsJson: toolCallsJson);
            
            // The reply is always saved, but it is shown only if the same conversation is still
            // open; otherwise it appears when that conversation is loaded again.
            if (currentConversationId == conversationId)
            {
                messages.Add(savedAssistantMsg);
            }

            // Parse and cache display cards for this message
            await ParseDisplayCardsAsync(savedAssistantMsg, aiResponse.DisplayCards);

            // Refreshes the sidebar so the updated date and order appear.
            await LoadConversations();
            StateHasChanged();
            await ScrollToBottom();
        }
        catch (Exception ex)
        {
            // The error reply is never passed to ChatService, so it lives only in this view; it is
            // lost on reload but is sent to the model as an assistant turn on the next send.
            var errorMessage = new DbChatMessage
            {
                Role = "assistant",
                Content = $"I encountered an error: {ex.Message}",
                CreatedAt = DateTime.Now
            };
            // messages can still be null here if creating the conversation failed before the new
            // list was assigned.
            messages?.Add(errorMessage);
        }
        finally
        {
            // Runs on success and on error alike, so the input always unlocks and the status text
            // clears.
            isProcessing = false;
            processingStatus = "";
            await ScrollToBottom();
        }
    }

    /// <summary>
    /// Rebuilds the model history from stored text in order, using only user and assistant roles;
    /// tool calls and tool results are not replayed.
    /// </summary>
    private List<ChatMessage> BuildChatMessages()
    {
        var chatMessages = new List<ChatMessage>();

        if (messages != null)
        {
            foreach (var msg in messages)
            {
                if (msg.Role == "user")
                    chatMessages.Add(new UserChatMessage(msg.Content));
                else if (msg.Role == "assistant")
                    chatMessages.Add(new AssistantChatMessage(msg.Content));
            }
        }

        return chatMessages;
    }

    /// <summary>
    /// Rebuilt on every send, so the date and the project section reflect the moment of sending,
    /// not the moment the conversation was created.
    /// </summary>
    private string BuildSystemPrompt()
    {
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("You are a helpful AI assistant for Desktop Planroom, a construction project management application.");
        sb.AppendLine("You help users find information about projects, contacts, bid dates, and documents.");
        sb.AppendLine("Use the available tools to query the database and provide accurate information.");
        sb.AppendLine("When showing project or contact information, use the overview tools to display clickable cards.");
        sb.AppendLine("Be concise and helpful. Format responses with bullet points or numbered lists.");
        sb.AppendLine("IMPORTANT: Do NOT use ASCII tables or markdown tables. Use bullet points or simple lists instead.");
        sb.AppendLine($"Today's date is {DateTime.Today:MMMM d, yyyy}.");
        
        // Add project context if we have a current project
        if (currentProject != null)
        {
            sb.AppendLine();
            sb.AppendLine("CURRENT PROJECT CONTEXT:");
            sb.AppendLine($"- Project ID: {currentProject.Id}");
            sb.AppendLine($"- Project Number: {currentProject.ProjectNumber}");
            sb.AppendLine($"- Project Name: {currentProject.ProjectName}");
            // The state is written as its raw id, not as a name.
            sb.AppendLine($"- Location: {currentProject.City}, State ID {currentProject.StateId}");
            if (currentProject.BidDate.HasValue)
                sb.AppendLine($"- Bid Date: {currentProject.BidDate:MMMM d, yyyy}");
            sb.AppendLine("When the user asks about 'this project' or 'the project', refer to this context.");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Order matters: encoding first neutralizes any markup in the reply, then newlines become
    /// &lt;br&gt;, then bold is applied. Since newlines are gone by then, "**a\nb**" still becomes
    /// "&lt;strong&gt;a&lt;br&gt;b&lt;/strong&gt;".
    /// </summary>
    private string FormatMessageContent(string content)
    {
        // Simple markdown-like formatting
        content = System.Net.WebUtility.HtmlEncode(content);
        content = content.Replace("\n", "<br>");
        // The lazy match pairs markers left to right, so "**a** and **b**" gives two separate
        // strong spans; a lone "**" stays as text.
        content = Regex.Replace(content, @"\*\*(.+?)\*\*", "<strong>$1</strong>");
        return content;
    }

    /// <summary>
    /// The short delay lets the pending render reach the DOM first; any failure of the script call
    /// is ignored so scrolling never breaks the handler that asked for it.
    /// </summary>
    private async Task ScrollToBottom()
    {
        await Task.Delay(50);
        try
        {
            await JSRuntime.InvokeVoidAsync("eval", 
                "document.querySelector('.chat-messages')?.scrollTo({ top: document.querySelector('.chat-messages')?.scrollHeight, behavior: 'smooth' })");
        }
        catch { }
    }

    /// <summary>
    /// Works synchronously even though it returns a Task. Null or empty card lists leave no entry,
    /// a repeated message id overwrites the earlier entry, and null details become an empty list.
    /// </summary>
    private Task ParseDisplayCardsAsync(DbChatMessage message, List<AiDisplayCard> cards)
    {
        if (cards == null || !cards.Any())
            return Task.CompletedTask;
        
        // Convert AiDisplayCard to DisplayCard
        var convertedCards = new List<DisplayCard>();
        foreach (var card in cards)
        {
            convertedCards.Add(new DisplayCard
            {
                Type = card.Type,
                Id = card.Id,
                Title = card.Title,
                Subtitle = card.Subtitle,
                Details = card.Details?.ToList() ?? new List<string>(),
                Link = card.Link
            });
        }
        
        displayCards[message.Id] = convertedCards;
        return Task.CompletedTask;
    }
    
    /// <summary>
    /// Re-runs each recorded overview tool with its stored arguments, so rebuilt cards show current
    /// data rather than the data at reply time. The tool's result must be JSON with a "displayCard"
    /// object carrying type, id, title and link; a missing required property throws, and all of
    /// that message's cards are dropped while other messages continue.
    /// </summary>
    private async Task LoadDisplayCardsForMessages()
    {
        // Load display cards from tool calls in assistant messages
        if (messages == null) return;
        
        foreach (var msg in messages.Where(m => m.Role == "assistant" && !string.IsNullOrEmpty(m.ToolCallsJson)))
        {
            try
            {
                // The Where filter already excluded empty JSON, so the fallback is never actually
                // parsed.
                var toolCalls = JsonSerializer.Deserialize<List<ChatToolCall>>(msg.ToolCallsJson ?? string.Empty);
                if (toolCalls == null) continue;
                
                var cards = new List<DisplayCard>();
                
                // Look for get_project_overview or get_contact_overview calls
                foreach (var toolCall in toolCalls.Where(tc => 
                    tc.Name == "get_project_overview" || tc.Name == "get_contact_overview"))
                {
                    // Execute the tool to get the display card data
                    var toolResult = await ToolsService.ExecuteToolAsync(toolCall.Name, toolCall.Arguments);
                    // The document is disposed at the end of each tool-call iteration, after its
                    // values were copied into the card.
                    using var jsonDoc = JsonDocument.Parse(toolResult);
                    
                    if (jsonDoc.RootElement.TryGetProperty("displayCard", out var displayCardElement))
                    {
                        cards.Add(new DisplayCard
                        {
                            Type = displayCardElement.GetProperty("type").GetString() ?? "project",
                            Id = displayCardElement.GetProperty("id").GetInt32(),
                            Title = displayCardElement.GetProperty("title").GetString() ?? "",
                            Subtitle = displayCardElement.TryGetProperty("subtitle", out var sub) ? sub.GetString() : null,
                            Details = displayCardElement.TryGetProperty("details", out var details) 
                                ? details.EnumerateArray().Select(d => d.GetString() ?? "").ToList() 
                                : new List<string>(),
                            Link = displayCardElement.GetProperty("link").GetString() ?? ""
                        });
                    }
                }
                
                // Messages whose tools produced no cards get no entry, matching how the renderer
                // treats a missing entry.
                if (cards.Any())
                {
                    displayCards[msg.Id] = cards;
                }
            }
            catch
            {
                // If loading the cards fails, skip this message
            }
        }
    }

    /// <summary>
    /// In-page card model; Type selects the icon and the extra CSS class, and Link is the card's
    /// href.
    /// </summary>
    private class DisplayCard
    {
        public string Type { get; set; } = "";
        public int Id { get; set; }
        public string Title { get; set; } = "";
        public string? Subtitle { get; set; }
        public List<string> Details { get; set; } = new();
        public string Link { get; set; } = "";
    }
}
