namespace ObroVel.Update;

/// <summary>Why an update could not be carried out.</summary>
public enum UpdateError
{
    /// <summary>No network connection.</summary>
    Offline,
    /// <summary>Something wrong with the game folder.</summary>
    Invalid,
    /// <summary>The game is running.</summary>
    GameRunning,
    /// <summary>A disk-related failure.</summary>
    Disk,
}

/// <summary>The UI's verdict on the target folder.</summary>
public enum TargetProblem
{
    /// <summary>Nothing's wrong.</summary>
    None,
    /// <summary>The path's no good at all.</summary>
    Invalid,
    /// <summary>It's under Program Files.</summary>
    ProgramFiles,
    /// <summary>It already has files in it.</summary>
    NotEmpty,
}
