/*
 * Connects to an IMAP server with MailKit to test credentials, save them as the Email integration,
 * and pull in messages that mention a ticket. Host and port are saved together as "host:port" in
 * BaseUrl and the password in ApiKey. SyncEmailsForTicketAsync splits them again at the last
 * colon, logs in, and hands the formatted messages to TicketContextStore.StoreAsync.
 */
using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;
using Ixbenix.Core.Entities;
using Ixbenix.Infrastructure.Persistence;

namespace Ixbenix.Infrastructure.Services;

/// <summary>
/// Reads mail over IMAP (MailKit) and stores the messages that name a ticket as its context.
/// </summary>
public class EmailService
{
    private readonly IxbenixDbContext _db;

    public EmailService(IxbenixDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Connects (TLS on 993, plain or STARTTLS otherwise) and logs in; false on any failure.
    /// </summary>
    public async Task<bool> TestConnectionAsync(string host, int port, string email, string password)
    {
        try
        {
            using var client = new ImapClient();
            await LoginAsync(client, host, port, email, password);
            await client.DisconnectAsync(true);
            return true;
        }
        catch (Exception)
        {
            // Every exception, from an unknown host to a refused login, is reported only as false.
            return false;
        }
    }

    public async Task SaveConfigurationAsync(string host, int port, string email, string password, string? project)
    {
        var config = new ProjectConfigService(_db).GetOrAddIntegrationConfig("Email", project);
        // Example: host mail.local and port 993 are stored as mail.local:993, which
        // SyncEmailsForTicketAsync splits at the last colon back into mail.local and 993.
        config.BaseUrl = $"{host}:{port}";
        config.Username = email;
        config.ApiKey = password;
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Searches the inbox's subjects and bodies for the ticket's id and stores each hit.
    /// </summary>
    public async Task<int> SyncEmailsForTicketAsync(Ticket ticket, string? project)
    {
        var config = new ProjectConfigService(_db).GetIntegrationConfig("Email", project)
            ?? throw new InvalidOperationException("Email is not connected.");
        var separator = config.BaseUrl.LastIndexOf(':');
        using var client = new ImapClient();
        await LoginAsync(client, config.BaseUrl[..separator], int.Parse(config.BaseUrl[(separator + 1)..]), config.Username, config.ApiKey);
        // Opening read-only lets messages be fetched without changing the mailbox.
        await client.Inbox.OpenAsync(FolderAccess.ReadOnly);
        // The server does the matching; a message counts if the id appears in its subject or its
        // body.
        var query = SearchQuery.SubjectContains(ticket.ExternalId).Or(SearchQuery.BodyContains(ticket.ExternalId));
        var contents = new List<string>();
        foreach (var uid in await client.Inbox.SearchAsync(query))
        {
            var message = await client.Inbox.GetMessageAsync(uid);
            // TextBody is null for messages without a plain-text part, which leaves the body
            // empty.
            contents.Add($"From: {message.From}\nSubject: {message.Subject}\n\n{message.TextBody?.Trim()}");
        }
        await client.DisconnectAsync(true);
        return await TicketContextStore.StoreAsync(_db, ticket, "Email", contents);
    }

    private static async Task LoginAsync(ImapClient client, string host, int port, string email, string password)
    {
        await client.ConnectAsync(host, port, SecureSocketOptions.Auto);
        await client.AuthenticateAsync(email, password);
    }
}
