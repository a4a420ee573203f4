using System;
using System.IO;
using NORRIREL;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using NORRIREL.AI;
using NORRIREL.Disp;
using NORRIREL.Elements;
using NORRIREL.Engine;
using NORRIREL.Engine.Resolution;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WarPlanPacific.Tests
{
    /// <summary>One game window for the whole run (SDL allows one), started as Program.Main starts it,
    /// with its saved-games folder in a fresh temporary folder.</summary>
    public sealed class GameFixture : IDisposable
    {
        public WPP Game { get; }
        public string DataHome { get; }

        public GameFixture()
        {
            // A new folder for each run keeps saves from earlier runs out of the tests.
            DataHome = Path.Combine(Path.GetTempPath(), "wpp-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(DataHome);
            // On Unix .NET takes LocalApplicationData from XDG_DATA_HOME, so StorageContainer puts
            // SavedGames under DataHome; it must be set before the game opens a container.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
            // Relative paths such as content/Scenarios and UserSettings.xml resolve against the
            // test output folder.
            Environment.CurrentDirectory = AppContext.BaseDirectory;
            Game = new WPP("");
            // The first frame initializes the game and loads its content before any test drives
            // it.
            Game.RunOneFrame();
        }

        /// <summary>The game's current State (WPP.curState).</summary>
        public State CurState => Priv.Get<State>(Game, "curState");

        /// <summary>The panel on top of the current State's panel stack, or null.</summary>
        public Panel TopPanel
        {
            get
            {
                // An empty stack gives null rather than throwing.
                var stack = Priv.Get<System.Collections.Generic.Stack<Panel>>(CurState, "_MenuStack");
                return stack.Count > 0 ? stack.Peek() : null;
            }
        }

        /// <summary>Back to the main menu with no game, as "Main Menu" after a game does.</summary>
        public MainMenu ToMainMenu()
        {
            Game.GotoSplashScreen();
            Frames(2);
            return Assert.IsType<MainMenu>(TopPanel);
        }

        /// <summary>Answers the battle board of the current step as the player would: skips a running animation
        /// as a click does, makes the range decision the AI would make (PBEM_Tactical) unless decide says
        /// otherwise, presses Go. Returns the decision made, if any.</summary>
        public Location.ActionDecision? AnswerBattleBoard(ResolutionStep s, Func<Location, Location.ActionDecision?> decide = null)
        {
            // Does nothing unless the current State is a battle board with no panel open; callers
            // repeat it each frame until the step is done.
            if (!(CurState is BattleBoard b) || TopPanel != null || s == null)
                return null;
            // While an animation runs the call only skips it; the decision waits for a later call.
            if (b.CurrentStep != null)
                b.OnCommand(Point.Zero, WPP.CommandID.SkipAnimation, null, null);
            else if (b.InvokingStep == s && Priv.Get<DispNode>(b, "_withdrawButton").IsVisible)
            {
                // A decide that returns null falls back to the AI's decision.
                Location.ActionDecision ad = decide?.Invoke(s._location)
                    ?? new PBEM_Tactical(Game) { loc = s._location }.MakeActionDecision(Game.PlayAs);
                // withdraw maps to Withdraw, hold to HoldRange, any other decision to CloseRange.
                b.OnCommand(Point.Zero, ad == Location.ActionDecision.withdraw ? WPP.CommandID.Withdraw
                    : ad == Location.ActionDecision.hold ? WPP.CommandID.HoldRange : WPP.CommandID.CloseRange, null, null);
                return ad;
            }
            else if (b.InvokingStep == s && Priv.Get<DispNode>(b, "GoButton").IsVisible)
                b.OnCommand(Point.Zero, WPP.CommandID.Launch, null, null);
            return null;
        }

        /// <summary>The button of the current State showing text (on itself or on a node inside it).</summary>
        public DispButton FindButton(string text)
        {
            // Depth-first; the first visible node with the text wins, and a match inside a button
            // climbs to that button.
            DispNode Find(DispNode n)
            {
                if (n.Text == text && n.IsVisible)
                {
                    while (n != null && !(n is DispButton)) n = n.Parent;
                    if (n != null) return n;
                }
                foreach (DispNode c in n.children) { DispNode r = Find(c); if (r != null) return r; }
                return null;
            }
            return (DispButton)Find(Priv.Get<DispNode>(CurState, "_rootDispNode"));
        }

        /// <summary>Feeds the current State the mouse at pt, as WPP.Update does each frame.</summary>
        public void Mouse(Point pt, bool leftDown) =>
            CurState.Update(new GameTime(), new KeyboardState(), new MouseState(pt.X, pt.Y, 0,
                leftDown ? ButtonState.Pressed : ButtonState.Released, ButtonState.Released,
                ButtonState.Released, ButtonState.Released, ButtonState.Released), new GamePadState());

        /// <summary>Clicks the button showing text with the mouse.</summary>
        public void ClickButton(string text)
        {
            Point pt = FindButton(text).ScreenRect.Center;
            // One Update with the button down and one with it up, at the same point, give the
            // State a full press and release.
            Mouse(pt, true);
            Mouse(pt, false);
        }

        /// <summary>Drags the button showing text onto the one showing target, with the mouse.</summary>
        public void DragButton(string text, string target)
        {
            Point from = FindButton(text).ScreenRect.Center, to = FindButton(target).ScreenRect.Center;
            // Starting with the button up makes the next update see the press as new.
            Mouse(from, false);
            // Eleven held steps, i = 0 at from and i = 10 at to; from (100,50) to (300,150), step
            // 5 is at (200,100).
            for (int i = 0; i <= 10; i++)
                Mouse(new Point(from.X + (to.X - from.X) * i / 10, from.Y + (to.Y - from.Y) * i / 10), true);
            Mouse(to, false);
        }

        /// <summary>Runs the game loop for n frames.</summary>
        public void Frames(int n)
        {
            for (int i = 0; i < n; i++) Game.RunOneFrame();
        }

        public void Dispose()
        {
            Game.Dispose();
            // A file still open in the folder makes the delete throw; only IOException is ignored,
            // so teardown never fails the run on it.
            try { Directory.Delete(DataHome, true); } catch (IOException) { }
        }
    }

    /// <summary>Reads and writes the game's non-public members, for tests only.</summary>
    public static class Priv
    {
        const System.Reflection.BindingFlags All = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic;

        static System.Reflection.FieldInfo Field(Type t, string name)
        {
            // GetField on a derived type does not return private fields declared in base classes,
            // so each base type is searched in turn.
            for (; t != null; t = t.BaseType)
            {
                var f = t.GetField(name, All);
                if (f != null) return f;
            }
            // A renamed or missing field fails loudly instead of reading as null.
            throw new MissingFieldException(name);
        }

        public static T Get<T>(object o, string name) => (T)Field(o.GetType(), name).GetValue(o);
        public static void Set(object o, string name, object value) => Field(o.GetType(), name).SetValue(o, value);
        public static object Call(object o, string name, params object[] args)
        {
            for (Type t = o.GetType(); t != null; t = t.BaseType)
            {
                // DeclaredOnly makes the most derived declaration win; an overloaded name makes
                // GetMethod throw AmbiguousMatchException.
                var m = t.GetMethod(name, All | System.Reflection.BindingFlags.DeclaredOnly);
                if (m != null) return m.Invoke(o, args);
            }
            throw new MissingMethodException(name);
        }
    }

    /// <summary>
    /// The name must match the Collection("Game") attribute on each test class for them to share
    /// this one fixture.
    /// </summary>
    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture> { }
}
