using OpenAT.Formats;
using OpenAT.Sim;
using OpenAT.Sim.AI;
using OpenAT.Sim.Core;
using OpenAT.Sim.Data;
using OpenAT.Sim.Tutorial;
using Xunit;

namespace OpenAT.Tests.Sim;

/// <summary>The tutorial's steps as the screens move them (S15; the whole tutorial is played
/// through the player in View/TutorialTests).</summary>
public sealed class TutorialTests
{
    private static readonly Lazy<GameData> Data = new(() => GameData.Load(new GameInstall(Repo.Install)));

    // Mission 0 is the tutorial. A stale step is refused; cancelled during the briefing on the
    // frozen morning, the tutorial starts the working day itself.
    [Fact]
    public void StepsOnlyFromTheCurrentOneAndCancelStartsTheDay()
    {
        World w = HeadlessRunner.NewGame(Data.Value, 0, 7, [Owner.Human, Owner.Computer, Owner.Computer, Owner.Computer]).World;
        var cancelled = new List<TutorialCancelled>();
        w.Events.Subscribe<TutorialCancelled>(cancelled.Add);
        Assert.True(TutorialEngine.Running(w));
        Assert.False(TutorialEngine.FiguresMayMove(w));

        Assert.Equal("ok", w.Execute(new TutorialStepCommand(0, TutorialStep.Briefing, [TutorialStep.Briefing])).ToString());
        Assert.Equal("fail: tutorial.step", w.Execute(new TutorialStepCommand(0, TutorialStep.Welcome, null)).ToString());
        Assert.Equal("ok", w.Execute(new CancelTutorialCommand()).ToString());

        Assert.Equal(DayState.Playing, w.Clock.State);
        Assert.True(cancelled.Single().DayStarted);
        Assert.False(TutorialEngine.Running(w));
        Assert.Equal("fail: tutorial.off", w.Execute(new CancelTutorialCommand()).ToString());
    }
}
