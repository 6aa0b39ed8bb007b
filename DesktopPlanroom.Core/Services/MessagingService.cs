namespace DesktopPlanroom.Core.Services;

/// <summary>E-mail to a project's contacts and bidders through the user's mail client, from templates.</summary>
public partial class MessagingService
{
    private readonly DatabaseService _database;

    public MessagingService(DatabaseService database)
    {
        _database = database;
    }
}
