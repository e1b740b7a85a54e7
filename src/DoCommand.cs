/*
 * Implements the do command, which turns either a ticket ID or a free-text prompt into a Ticket
 * and can then hand it to the AI agent. In prompt mode the ticket is built in memory with no
 * lookup. In ID mode the ticket is looked up in Jira and then Linear. Context is then gathered
 * from email, Slack, Teams, Google Chat and stored meetings, and the per-source counts are shown
 * in a summary panel. One IxbenixDbContext is opened per run and passed to every service the
 * command constructs, and Settings.Validate guarantees that exactly one of the two modes applies.
 */
using System.ComponentModel;
using Spectre.Console;
using Spectre.Console.Cli;
using Ixbenix.Core.Entities;
using Ixbenix.Infrastructure.Persistence;
using Ixbenix.Infrastructure.Services;

namespace Ixbenix.CLI.Commands;

public class DoCommand : AsyncCommand<DoCommand.Settings>
{
    /// <summary>
    /// Spectre.Console.Cli binds these from the command line. TICKET_ID is an optional positional
    /// argument (square brackets), so prompt mode can leave it out.
    /// </summary>
    public class Settings : CommandSettings
    {
        [Description("The Ticket ID (e.g. PROJ-123)")]
        [CommandArgument(0, "[TICKET_ID]")]
        public string TicketId { get; set; } = null!;

        [Description("Optional: Specify the git branch name to create.")]
        [CommandOption("-b|--branch")]
        public string? BranchName { get; set; }

        [Description("Optional: Provide a custom prompt instead of a ticket ID.")]
        [CommandOption("-p|--prompt")]
        public string? Prompt { get; set; }

        [Description("Optional: Use project-specific configuration.")]
        [CommandOption("--project")]
        public string? Project { get; set; }

        /// <summary>
        /// Whitespace counts as absent. "do PROJ-1" and "do -p 'fix login'" pass; "do PROJ-1 -p x"
        /// fails the second check; a bare "do" fails the first.
        /// </summary>
        public override ValidationResult Validate()
        {
            bool hasTicketId = !string.IsNullOrWhiteSpace(TicketId);
            bool hasPrompt = !string.IsNullOrWhiteSpace(Prompt);

            if (!hasTicketId && !hasPrompt)
            {
                return ValidationResult.Error("You must provide either a TICKET_ID or use --prompt option.");
            }

            if (hasTicketId && hasPrompt)
            {
                return ValidationResult.Error("You cannot provide both a TICKET_ID and --prompt option. Use one or the other.");
            }

            return ValidationResult.Success();
        }
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings, CancellationToken token)
    {
        using var db = new IxbenixDbContext();
        // Creates the schema only if no database exists yet; it does not apply migrations, which
        // Program runs at startup.
        db.Database.EnsureCreated();

        var projectConfigService = new ProjectConfigService(db);

        if (!string.IsNullOrWhiteSpace(settings.Project))
        {
            AnsiConsole.MarkupLine($"[dim]Using project configuration: [blue]{settings.Project}[/][/]");
        }

        // Stays null until one of the two modes fills it. The agent step at the end is gated on
        // it.
        Ticket? ticket = null;

        // Handle prompt mode: create ticket from inline prompt
        if (!string.IsNullOrWhiteSpace(settings.Prompt))
        {
            // Built without any external call or database write, so prompt mode always yields a
            // ticket and always reaches the agent question.
            ticket = await CreateTicketFromPromptAsync(settings.Prompt);
            
            // The description is user text and is escaped, because Spectre markup would otherwise
            // treat square brackets in it as style tags.
            var panel = new Panel(
                new Markup($"[bold]Mode:[/] [yellow]Prompt[/]\n" +
                           $"[bold]Description:[/] {Markup.Escape(ticket.Description)}\n" +
                           $"[bold]Created:[/] {ticket.LastSyncedAt:g}"))
            {
                Header = new PanelHeader($"Task: {ticket.ExternalId}"),
                Border = BoxBorder.Rounded
            };
            panel.Expand();

            AnsiConsole.Write(panel);
            AnsiConsole.MarkupLine($"[green]Task created from prompt.[/]");
        }
        else
        {
            // Handle ticket ID mode: sync from external service
            string ticketId = settings.TicketId.ToUpper();
            // ticketId was upper-cased above, so "proj-123" is looked up and shown as "PROJ-123".
            // These counters feed the summary panel; each keeps its initial value when its source
            // is unconfigured, skipped or throws.
            string sourceUsed = "";
            int emailsFound = 0;
            int slackMsgsFound = 0;
            int teamsMsgsFound = 0;
            int googleChatMsgsFound = 0;
            int relevantMeetingsFound = 0;

            // Every lookup runs inside one status spinner, and each ctx.Status call replaces the
            // spinner text. The lambda writes the variables captured above, and the panel reads
            // them after StartAsync completes.
            await AnsiConsole.Status()
                .Spinner(Spinner.Known.Earth)
                .StartAsync($"Syncing ticket [blue]{ticketId}[/]...", async ctx => 
                {
                    // A null config means that integration is not set up for this project, and the
                    // matching step below is skipped.
                    var jiraConfig = projectConfigService.GetIntegrationConfig("Jira", settings.Project);
                    var linearConfig = projectConfigService.GetIntegrationConfig("Linear", settings.Project);
                    var emailConfig = projectConfigService.GetIntegrationConfig("Email", settings.Project);
                    var slackConfig = projectConfigService.GetIntegrationConfig("Slack", settings.Project);
                    var teamsConfig = projectConfigService.GetIntegrationConfig("Teams", settings.Project);
                    var googleChatConfig = projectConfigService.GetIntegrationConfig("GoogleChat", settings.Project);

                    // 1. Sync Ticket (Jira)
                    if (jiraConfig != null && ticket == null)
                    {
                        // Jira is tried first. Any exception from it is discarded and treated as
                        // "not found", so Linear is still tried.
                        try
                        {
                            ctx.Status($"Checking Jira for {ticketId}...");
                            var jiraService = new JiraService(db);
                            ticket = await jiraService.SyncTicketAsync(ticketId, settings.Project);
                            // Records which tracker supplied the ticket; the Source line and its
                            // colour in the panel come from this value.
                            if (ticket != null) sourceUsed = "Jira";
                        }
                        catch { }
                    }

                    // 2. Sync Ticket (Linear)
                    if (linearConfig != null && ticket == null)
                    {
                        // Runs only when Jira is unconfigured, returned null or threw, so a ticket
                        // found in Jira is never looked up in Linear.
                        try
                        {
                            ctx.Status($"Checking Linear for {ticketId}...");
                            var linearService = new LinearService(db);
                            ticket = await linearService.SyncTicketAsync(ticketId, settings.Project);
                            if (ticket != null) sourceUsed = "Linear";
                        }
                        catch { }
                    }

                    // 3. Sync Context (Emails)
                    if (ticket != null && emailConfig != null)
                    {
                        // Context steps need a ticket. Unlike the tracker lookups, failures here
                        // are reported: the escaped message replaces the spinner text, and the
                        // one-second delay keeps it readable before the next step overwrites it.
                        // The count stays 0.
                        try
                        {
                            ctx.Status($"Searching emails for {ticketId}...");
                            var emailService = new EmailService(db);
                            // The returned count is shown as the Emails line of the summary panel.
                            emailsFound = await emailService.SyncEmailsForTicketAsync(ticket, settings.Project);
                        }
                        catch (Exception ex)
                        {
                            ctx.Status($"Email sync warning: {Markup.Escape(ex.Message)}");
                            await Task.Delay(1000);
                        }
                    }

                    // 4. Sync Context (Slack)
                    if (ticket != null && slackConfig != null)
                    {
                        try
                        {
                            ctx.Status($"Searching Slack for {ticketId}...");
                            var slackService = new SlackService(db);
                            slackMsgsFound = await slackService.SyncMessagesForTicketAsync(ticket, settings.Project);
                        }
                        catch (Exception ex)
                        {
                            ctx.Status($"Slack sync warning: {Markup.Escape(ex.Message)}");
                            await Task.Delay(1000);
                        }
                    }

                    // 5. Sync Context (Teams)
                    if (ticket != null && teamsConfig != null)
                    {
                        // Same pattern as email: a count on success, or a one-second warning on
                        // failure.
                        try
                        {
                            ctx.Status($"Searching Microsoft Teams for {ticketId}...");
                            var teamsService = new TeamsService(db);
                            teamsMsgsFound = await teamsService.SyncMessagesForTicketAsync(ticket, settings.Project);
                        }
                        catch (Exception ex)
                        {
                            ctx.Status($"Teams sync warning: {Markup.Escape(ex.Message)}");
                            await Task.Delay(1000);
                        }
                    }

                    // 6. Sync Context (Google Chat)
                    if (ticket != null && googleChatConfig != null)
                    {
                        try
                        {
                            ctx.Status($"Searching Google Chat for {ticketId}...");
                            var googleChatService = new GoogleChatService(db);
                            googleChatMsgsFound = await googleChatService.SyncMessagesForTicketAsync(ticket, settings.Project);
                        }
                        catch (Exception ex)
                        {
                            ctx.Status($"Google Chat sync warning: {Markup.Escape(ex.Message)}");
                            await Task.Delay(1000);
                        }
                    }

                    // 7. Sync Context (Meetings)
                    if (ticket != null)
                    {
                        // Meeting search needs no integration config and has no catch around it,
                        // so an exception here leaves StartAsync and ends the command.
                        ctx.Status($"Searching meetings for {ticketId}...");
                        var contextSearchService = new ContextSearchService(db);
                        var meetingContext = await contextSearchService.FindRelevantMeetingContextAsync(ticket);
                        relevantMeetingsFound = meetingContext.Count;
                        if (relevantMeetingsFound > 0)
                        {
                            // Appended to the ticket's ContextItems so that the agent run below
                            // receives the matching snippets along with the ticket.
                            ticket.ContextItems.AddRange(meetingContext);
                        }
                    }
                });

            if (ticket != null)
            {
                // sourceUsed is always Jira or Linear when a ticket exists here: Linear is shown
                // in purple and Jira in blue.
                var sourceColor = sourceUsed == "Linear" ? "purple" : "blue";
                var panel = new Panel(
                    new Markup($"[bold]Title:[/] {Markup.Escape(ticket.Title)}\n" +
                               $"[bold]Source:[/] [{sourceColor}]{sourceUsed}[/]\n" +
                               $"[bold]Status:[/] {ticket.Status}\n" +
                               $"[bold]Synced:[/] {ticket.LastSyncedAt:g}\n\n" +
                               $"[grey]Emails: {emailsFound}[/]\n" +
                               $"[grey]Slack messages: {slackMsgsFound}[/]\n" +
                               $"[grey]Teams messages: {teamsMsgsFound}[/]\n" +
                               $"[grey]Google Chat messages: {googleChatMsgsFound}[/]\n" +
                               $"[grey]Relevant meeting snippets: {relevantMeetingsFound}[/]\n" +
                               $"[grey]Description length: {ticket.Description.Length} chars[/]"))
                {
                    Header = new PanelHeader($"Ticket: {ticket.ExternalId}"),
                    Border = BoxBorder.Rounded
                };
                panel.Expand();

                AnsiConsole.Write(panel);
                AnsiConsole.MarkupLine($"[green]Ticket & Context successfully synced locally.[/]");
            }
            else
            {
                // Reached when neither tracker is configured, or neither returned the ticket. It
                // exits with 1 without asking about the agent.
                AnsiConsole.MarkupLine($"[red]Ticket {ticketId} not found in any configured service.[/]");
                return 1;
            }
        }

        // Execute Brain Service
        if (ticket != null)
        {
            // Both modes reach here with a ticket. Declining still returns exit code 0.
            if (AnsiConsole.Confirm("Do you want the AI Agent to start working on this ticket now?"))
            {
                // Ask for Repo Path
                string repoPath = Directory.GetCurrentDirectory();
                // The suggested path is the saved repo.path if that directory exists on disk,
                // otherwise the current directory. The Ask below lets the user override either
                // one.
                var savedRepoPath = projectConfigService.GetAppSetting("repo.path", settings.Project);
                if (savedRepoPath != null && Directory.Exists(savedRepoPath.Value))
                {
                    repoPath = savedRepoPath.Value;
                }

                repoPath = AnsiConsole.Ask("Target Repository Path:", repoPath);

                // Ask if this should be saved as default
                if (savedRepoPath == null || savedRepoPath.Value != repoPath)
                {
                    // Offered only when the answer differs from the saved value or no value is
                    // saved. Accepting an existing saved path asks nothing more, while accepting
                    // the current directory after a stale saved path does ask.
                    if (AnsiConsole.Confirm("Do you want to save this path as default?"))
                    {
                        projectConfigService.SaveAppSetting("repo.path", repoPath, settings.Project);
                        AnsiConsole.MarkupLine("[grey]Path saved as default.[/]");
                    }
                }
                
                var brainService = new BrainService(db);
                // BranchName may be null. The agent receives the ticket together with any meeting
                // context added during sync.
                await brainService.RunAgentLoopAsync(ticket, repoPath, settings.BranchName);
            }
            return 0;
        }

        return 1;
    }

    /// <summary>
    /// Completes synchronously, because the result is wrapped in Task.FromResult. The ExternalId is
    /// taken from the local clock to the second, so two prompts created in the same second get the
    /// same ID.
    /// </summary>
    private async Task<Ticket> CreateTicketFromPromptAsync(string prompt)
    {
        // Generate a unique ID for the prompt-based ticket
        var promptId = $"PROMPT-{DateTime.Now:yyyyMMdd-HHmmss}";
        
        return await Task.FromResult(new Ticket
        {
            ExternalId = promptId,
            Source = "Prompt",
            Title = TruncateForTitle(prompt),
            Description = prompt,
            Status = "New",
            LastSyncedAt = DateTime.Now,
            ContextItems = new List<ContextItem>()
        });
    }

    /// <summary>
    /// Caps titles at 80 characters: a 100-character prompt becomes its first 77 characters plus
    /// "...", 80 in all, while an 80-character prompt is returned unchanged.
    /// </summary>
    private string TruncateForTitle(string text)
    {
        const int maxTitleLength = 80;
        if (text.Length <= maxTitleLength) return text;
        return text.Substring(0, maxTitleLength - 3) + "...";
    }
}
