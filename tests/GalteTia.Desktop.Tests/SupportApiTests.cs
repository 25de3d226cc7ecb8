/*
 * Runs the desktop client's support calls end to end against the shared backend from
 * BackendFixture. Each test signs up fresh accounts, so ticket lists hold only that test's own
 * tickets, and Assert.Single and Assert.Empty can rely on it. The first test walks a ticket
 * through create, list, reply, close and a reopening reply. The second checks that feedback is an
 * ordinary ticket with the rating inside its message. The third checks that another account cannot
 * read or close a ticket and that an empty reply is refused.
 */
using GalteTia.Desktop.App.Models;

namespace GalteTia.Desktop.Tests;

[Collection(BackendCollection.Name)]
public sealed class SupportApiTests(BackendFixture backend)
{
    private static readonly CancellationToken None = CancellationToken.None;

    [Fact]
    public async Task Ticket_WithAttachment_ListThreadReplyClose_ReplyReopens()
    {
        // Only the client from the sign-up tuple is needed.
        var (client, _, _) = await backend.SignUpAsync();
        // The Guid gives each run its own file name. The content is only a few bytes because the
        // tests look only at the HasAttachment flags.
        var image = Path.Combine(Path.GetTempPath(), $"shot{Guid.NewGuid():N}.png");
        await File.WriteAllBytesAsync(image, new byte[] { 0x89, 0x50, 0x4E, 0x47 });

        var created = await client.CreateSupportTicketAsync(new SupportTicketCreateRequest
        {
            Subject = "Cannot connect", Message = "It times out at once.", Priority = "high", Category = "technical",
            AttachmentPath = image, LanguageCode = "en"
        }, None);
        var listed = Assert.Single(await client.GetSupportTicketsAsync(None));
        // A whitespace-only message is accepted here because an attachment comes with it, unlike
        // the empty reply without one in the third test.
        var reply = await client.CreateSupportMessageAsync(new SupportMessageCreateRequest { TicketId = created.Id, Message = " ", AttachmentPath = image }, None);
        var closed = await client.CloseSupportTicketAsync(created.Id, None);
        // This reply goes to a ticket that is already closed, and the last assertions show it
        // reopens the ticket and becomes its preview.
        await client.CreateSupportMessageAsync(new SupportMessageCreateRequest { TicketId = created.Id, Message = "Still broken" }, None);
        var thread = await client.GetSupportTicketMessagesAsync(created.Id, None);
        var reopened = Assert.Single(await client.GetSupportTicketsAsync(None));

        Assert.Equal(("open", "high", "It times out at once."), (created.Status, created.Priority, created.LastMessagePreview));
        Assert.False(string.IsNullOrWhiteSpace(created.DisplayNumber));
        Assert.Equal(created.Id, listed.Id);
        Assert.True(reply.HasAttachment);
        Assert.Equal("closed", closed.Status);
        // Messages come back in the order they were sent: the opening message and the blank reply
        // carry the file, and "Still broken" does not.
        Assert.Equal(new[] { true, true, false }, thread.Select(message => message.HasAttachment));
        Assert.Equal(("open", "Still broken"), (reopened.Status, reopened.LastMessagePreview));
    }

    [Fact]
    public async Task Feedback_IsALowPriorityFeedbackTicket_WithTheRating()
    {
        var (client, _, _) = await backend.SignUpAsync();

        var feedback = await client.CreateSupportTicketAsync(new SupportTicketCreateRequest
        {
            Subject = "App feedback", Message = "Works well\n\nRating: 4/5", Priority = "low", Category = "feedback", LanguageCode = "en"
        }, None);
        // A new ticket holds exactly one message, made from the request's Message text.
        var message = Assert.Single(await client.GetSupportTicketMessagesAsync(feedback.Id, None));

        Assert.Equal(("feedback", "low"), (feedback.Category, feedback.Priority));
        Assert.EndsWith("Rating: 4/5", message.Message);
        Assert.False(message.HasAttachment);
    }

    [Fact]
    public async Task Ticket_OfAnotherAccount_IsNotFound_AndEmptyReplyIsRefused()
    {
        var (owner, _, _) = await backend.SignUpAsync();
        var (stranger, _, _) = await backend.SignUpAsync();
        var ticket = await owner.CreateSupportTicketAsync(new SupportTicketCreateRequest { Subject = "Billing", Message = "Charged twice." }, None);

        // The client turns the backend's refusal into an InvalidOperationException, and the exact
        // text is asserted below.
        var notFound = await Assert.ThrowsAsync<InvalidOperationException>(() => stranger.GetSupportTicketMessagesAsync(ticket.Id, None));
        await Assert.ThrowsAsync<InvalidOperationException>(() => stranger.CloseSupportTicketAsync(ticket.Id, None));
        var empty = await Assert.ThrowsAsync<InvalidOperationException>(
            () => owner.CreateSupportMessageAsync(new SupportMessageCreateRequest { TicketId = ticket.Id, Message = "" }, None));

        Assert.Equal("Ticket not found.", notFound.Message);
        // Only the word "required" is checked, so the wording around it may change.
        Assert.Contains("required", empty.Message);
        // Listing is filtered by owner as well, so the stranger sees none of the owner's tickets.
        Assert.Empty(await stranger.GetSupportTicketsAsync(None));
    }
}
