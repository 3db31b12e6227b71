namespace Remote.Sessions;

/// <summary>What a saved session connects to. The database kinds stand together, MySql first and Sqlite last.</summary>
public enum SessionProtocol
{
    Ssh,
    Rdp,
    Vnc,
    MySql,
    MariaDb,
    PostgreSql,
    SqlServer,
    Sqlite,
    Editor,
    Link,
}

/// <summary>How an SSH session signs in first; the others the server offers are tried after it.</summary>
public enum AuthenticationType
{
    Password,
    PublicKey,
    KeyboardInteractive,
    Agent,
}
