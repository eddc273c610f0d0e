namespace OpenAT.View.Rooms.Framework;

/// <summary>What a <see cref="SmackerPerson"/> clip shows the person doing. The links between
/// clips steer toward the desired mood; None, the default, asks for nothing.</summary>
public enum Mood
{
    None,
    Idle,
    Talking,
    /// <summary>Talking, in a pause between the words of a voiced line.</summary>
    TalkingPausing,
    Listening,
    /// <summary>Reading a letter (own office).</summary>
    Letter,
    /// <summary>With a halo (the bosses in the supervisory board).</summary>
    Holy,
}
