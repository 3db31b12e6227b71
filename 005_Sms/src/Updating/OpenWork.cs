namespace Sms.Updating;

/// <summary>What an update that restarts the program would lose: unsent drafts and open windows.</summary>
public readonly record struct OpenWork(int Drafts, int Windows)
{
    public bool Nothing => Drafts <= 0 && Windows <= 0;
}
