/*
 * Two commands manage AI provider connections. ModelAddCommand asks for a provider and fills in a
 * base URL and default model ID for it. It prompts for an API key when one is needed, tries to
 * fetch the provider's models to offer a choice, then upserts an IntegrationConfig row and points
 * ai.active_provider at that provider. ModelUseCommand loads the stored configs, drops those whose
 * Provider names a non-AI integration, and rewrites ai.active_provider from a name argument or
 * from an interactive pick. Both commands rely on the same provider names and the same setting
 * key.
 */
using Microsoft.EntityFrameworkCore;
using Spectre.Console;
using Spectre.Console.Cli;
using Ixbenix.Core.Entities;
using Ixbenix.Infrastructure.Persistence;
using Ixbenix.Infrastructure.Services;

namespace Ixbenix.CLI.Commands.Connect;

public class ModelAddCommand : AsyncCommand<ModelAddCommand.Settings>
{
    public class Settings : CommandSettings
    {
    }

    public override async Task<int> ExecuteAsync(CommandContext context, Settings settings, CancellationToken cancelToken)
    {
        AnsiConsole.MarkupLine("[bold blue]AI Model Setup[/]");
        AnsiConsole.MarkupLine("Select the AI provider you want to use for code generation.");
        AnsiConsole.WriteLine();

        var providerChoice = AnsiConsole.Prompt(
            new SelectionPrompt<string>()
                .Title("Select AI Provider:")
                .PageSize(10)
                .AddChoices(new[]
                {
                    "OpenAI",
                    "DeepSeek",
                    "OpenRouter (Access to Claude and others)",
                    "Groq",
                    "Ollama (Local / Private)",
                    "Custom / Other"
                }));

        // These stay empty unless a switch case matches. The case strings must match the prompt
        // choices exactly, or no case fires.
        var baseUrl = "";
        var defaultModel = "";
        var docsUrl = "";
        // Only the local choice clears this flag; every other choice asks for a key.
        var requiresKey = true;

        switch (providerChoice)
        {
            case "OpenAI":
                baseUrl = "https://api.openai.com/v1";
                defaultModel = "gpt-4o";
                docsUrl = "https://platform.openai.com/api-keys";
                break;
            case "DeepSeek":
                baseUrl = "https://api.deepseek.com";
                defaultModel = "deepseek-chat";
                docsUrl = "https://platform.deepseek.com/api_keys";
                break;
            case "OpenRouter (Access to Claude and others)":
                baseUrl = "https://openrouter.ai/api/v1";
                defaultModel = "anthropic/claude-3.5-sonnet";
                docsUrl = "https://openrouter.ai/keys";
                break;
            case "Groq":
                baseUrl = "https://api.groq.com/openai/v1";
                defaultModel = "llama-3.3-70b-versatile";
                docsUrl = "https://console.groq.com/keys";
                break;
            case "Ollama (Local / Private)":
                baseUrl = "http://localhost:11434/v1";
                defaultModel = "qwen2.5-coder:14b";
                requiresKey = false;
                break;
            // The custom choice collects its URL and model ID here. It sets no docs link, so no
            // key hint is printed. No fetch case matches it below either, so it always ends in
            // manual model entry.
            case "Custom / Other":
                baseUrl = AnsiConsole.Ask<string>("Enter Base URL (e.g. https://api.example.com/v1):");
                defaultModel = AnsiConsole.Ask<string>("Enter Model ID (e.g. my-model):");
                requiresKey = true;
                break;
        }

        if (!string.IsNullOrEmpty(docsUrl))
        {
            AnsiConsole.MarkupLine($"Get your API Key here: [link]{docsUrl}[/]");
        }

        // When no key is asked for, this fixed string is what ends up stored as ApiKey.
        string apiKey = "ignore-me";
        if (requiresKey)
        {
            apiKey = AnsiConsole.Prompt(
                new TextPrompt<string>("Enter [green]API Key[/]:")
                    .Secret());
        }

        // Attempt to fetch available models
        var modelService = new ModelService();
        // This list stays empty if the fetch throws or no case matches, and an empty list sends
        // control to manual model entry.
        var availableModels = new List<ModelInfo>();
        
        await AnsiConsole.Status()
            .StartAsync("Fetching available models...", async ctx =>
            {
                try
                {
                    switch (providerChoice)
                    {
                        case "OpenAI":
                            availableModels = await modelService.GetOpenAIModelsAsync(apiKey);
                            break;
                        case "DeepSeek":
                            availableModels = await modelService.GetDeepSeekModelsAsync(apiKey);
                            break;
                        case "OpenRouter (Access to Claude and others)":
                            // The router's model list is requested without the API key.
                            availableModels = await modelService.GetOpenRouterModelsAsync();
                            break;
                        case "Groq":
                            availableModels = await modelService.GetGroqModelsAsync(apiKey);
                            break;
                        case "Ollama (Local / Private)":
                            // Replace removes every /v1 occurrence, turning the default local base
                            // URL into its host-and-port root for the model listing call.
                            var ollamaUrl = baseUrl.Replace("/v1", "");
                            availableModels = await modelService.GetOllamaModelsAsync(ollamaUrl);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Fallback handled below
                    ctx.Status($"[yellow]Warning: Could not fetch models ({Markup.Escape(ex.Message)})[/]");
                }
            });

        // Falls back to the provider default when a picked description can't be mapped back to a
        // model.
        var modelId = defaultModel;

        if (availableModels.Any())
        {
            // Models are shown by Description and matched back by Description, so if two models
            // share a description, the first one's Id is used.
            var choices = availableModels.Select(m => m.Description).ToList();
            // The comparison below uses this exact markup string, so the two literals must stay
            // identical.
            choices.Add("[grey]Enter custom model ID...[/]");

            var selectedModelDescription = AnsiConsole.Prompt(
                new SelectionPrompt<string>()
                    .Title("Select [green]Model[/]:")
                    .PageSize(15)
                    .AddChoices(choices));

            if (selectedModelDescription == "[grey]Enter custom model ID...[/]")
            {
                modelId = AnsiConsole.Prompt(
                    new TextPrompt<string>("Enter [green]Model ID[/]:")
                        .DefaultValue(defaultModel));
            }
            else
            {
                var selected = availableModels.FirstOrDefault(m => m.Description == selectedModelDescription);
                if (selected != null)
                {
                    modelId = selected.Id;
                }
            }
        }
        else
        {
            AnsiConsole.MarkupLine("[yellow]Could not fetch models from API. Please enter manually.[/]");
            // AllowEmpty together with the whitespace check makes any blank answer fall back to
            // the provider's default model.
            modelId = AnsiConsole.Prompt(
                new TextPrompt<string>("Enter [green]Model ID[/]:")
                    .AllowEmpty()
                    .DefaultValue(defaultModel));

            if (string.IsNullOrWhiteSpace(modelId))
            {
                modelId = defaultModel;
            }
        }

        // Only the local provider's base URL can be edited, and only after model selection, so the
        // fetch above always used the default URL.
        if (providerChoice == "Ollama (Local / Private)")
        {
             baseUrl = AnsiConsole.Prompt(
                new TextPrompt<string>("Enter [green]Base URL[/]:")
                    .DefaultValue(baseUrl));
        }

        await AnsiConsole.Status()
            .StartAsync("Saving configuration...", async ctx =>
            {
                using var db = new IxbenixDbContext();
                
                // The first word of the label becomes the stored provider name. The overrides
                // below turn the router choice into OpenRouter and the custom choice into
                // CustomAI. These names are what ModelUseCommand later matches.
                var cleanProviderName = providerChoice.Split(' ')[0]; // "OpenAI", "DeepSeek", "OpenRouter", "Groq", "Ollama", "Custom"
                if (providerChoice.Contains("OpenRouter")) cleanProviderName = "OpenRouter";
                if (providerChoice.Contains("Custom")) cleanProviderName = "CustomAI";

                // One row per provider name: running add again for the same provider overwrites
                // its key, URL and model rather than adding a row.
                var existing = await db.IntegrationConfigs.FirstOrDefaultAsync(c => c.Provider == cleanProviderName);
                if (existing == null)
                {
                    existing = new IntegrationConfig { Provider = cleanProviderName };
                    db.IntegrationConfigs.Add(existing);
                }

                existing.ApiKey = apiKey;
                existing.BaseUrl = baseUrl;
                existing.Username = modelId; // Store Model ID in Username field
                existing.LastUpdated = DateTime.Now;

                // Upsert active provider setting
                var activeSetting = await db.AppSettings.FirstOrDefaultAsync(s => s.Key == "ai.active_provider");
                if (activeSetting == null)
                {
                    activeSetting = new AppSetting { Key = "ai.active_provider" };
                    db.AppSettings.Add(activeSetting);
                }
                // Adding a provider always makes it the active one, replacing any earlier choice.
                activeSetting.Value = cleanProviderName;

                // A single SaveChangesAsync commits the config row and the active setting
                // together.
                await db.SaveChangesAsync();
            });

        AnsiConsole.MarkupLine($"[green]Connected to {providerChoice}![/]");
        AnsiConsole.MarkupLine($"Active Model: [blue]{modelId}[/]");
        return 0;
    }
}

/// <summary>
/// Switches the active AI provider among those already configured, either by name or from a list.
/// </summary>
public class ModelUseCommand : Command<ModelUseCommand.Settings>
{
    public class Settings : CommandSettings
    {
        /// <summary>
        /// Optional; when omitted, the command shows an interactive selection instead.
        /// </summary>
        [CommandArgument(0, "[PROVIDER]")]
        public string? ProviderName { get; set; }
    }

    public override int Execute(CommandContext context, Settings settings, CancellationToken cancelToken)
    {
        using var db = new IxbenixDbContext();
        db.Database.EnsureCreated();

        // Any IntegrationConfig whose Provider is not in this list is treated as an AI model,
        // whatever its name.
        var nonAiServices = new[] { "Jira", "Linear", "Slack", "Email", "Teams", "GoogleChat", "GitHub", "GitLab", "BitBucket" };
        var configs = db.IntegrationConfigs
            .AsEnumerable() // Switch to client-side evaluation to avoid SQL translation issues
            .Where(c => !nonAiServices.Contains(c.Provider))
            .ToList();

        if (!configs.Any())
        {
            AnsiConsole.MarkupLine("[red]No AI models configured yet.[/]");
            AnsiConsole.MarkupLine("Run [green]ixbenix model add[/] first.");
            return 1;
        }

        string selectedProvider;

        if (!string.IsNullOrEmpty(settings.ProviderName))
        {
            // Direct switch
            var matched = configs.FirstOrDefault(c => c.Provider.Equals(settings.ProviderName, StringComparison.OrdinalIgnoreCase));
            if (matched == null)
            {
                AnsiConsole.MarkupLine($"[red]Provider '{Markup.Escape(settings.ProviderName)}' not found.[/]");
                return 1;
            }
            selectedProvider = matched.Provider;
        }
        else
        {
            // Interactive selection
            var currentActive = db.AppSettings.FirstOrDefault(s => s.Key == "ai.active_provider")?.Value;

            var selectionPrompt = new SelectionPrompt<string>()
                .Title("Select the [green]Active AI Model[/]:")
                .PageSize(10);

            // Keyed by provider name, so the converter can turn each returned choice back into its
            // display text.
            var labels = new Dictionary<string, string>();
            foreach (var config in configs)
            {
                var label = $"{config.Provider} [grey]({config.Username})[/]";
                if (config.Provider == currentActive) label += " [green]*[/]";
                // The prompt shows the label and returns the bare provider name.
                labels[config.Provider] = label;
                selectionPrompt.AddChoice(config.Provider);
            }
            selectionPrompt.UseConverter(provider => labels[provider]);

            // Returns the bare provider name chosen, not the displayed label.
            selectedProvider = AnsiConsole.Prompt(selectionPrompt);
        }

        // Upserts the same key that ModelAddCommand writes.
        var setting = db.AppSettings.FirstOrDefault(s => s.Key == "ai.active_provider");
        if (setting == null)
        {
            setting = new AppSetting { Key = "ai.active_provider" };
            db.AppSettings.Add(setting);
        }

        setting.Value = selectedProvider;
        setting.LastUpdated = DateTime.Now;
        db.SaveChanges();

        // First cannot throw here, because selectedProvider always comes from configs, either
        // through the match above or from the prompt's choices.
        var activeConfig = configs.First(c => c.Provider == selectedProvider);
        AnsiConsole.MarkupLine($"[green]Switched to:[/] [bold]{selectedProvider}[/]");
        AnsiConsole.MarkupLine($"Model: [blue]{activeConfig.Username}[/]");
        AnsiConsole.MarkupLine($"Base URL: [grey]{activeConfig.BaseUrl}[/]");

        return 0;
    }
}
