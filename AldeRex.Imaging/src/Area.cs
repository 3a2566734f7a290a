namespace AldeRex.Imaging;

/// <summary>
/// One state of a region of the source disk during a recovery imaging
/// run.
/// </summary>
/// <remarks>
/// <para>
/// Each region of the source starts <see cref="Todo"/>: not yet read.
/// A successful read moves it to <see cref="Finished"/>; a failure that
/// is deferred for a later attempt moves it to <see cref="Scrape"/>; a
/// failure that will not be retried moves it to <see cref="Bad"/>.
/// </para>
/// </remarks>
public enum Area
{
    /// <summary>Not yet read, or deferred for a later narrowing pass.</summary>
    Todo,

    /// <summary>Read successfully.</summary>
    Finished,

    /// <summary>Deferred for the scrape pass: already read once, to be retried. Not terminal.</summary>
    Scrape,

    /// <summary>Terminal: the region will not be read again.</summary>
    Bad,

    // The names the clone page uses for the same states.
    Done = Finished, Untried = Todo, Skipped = Scrape,
}
