/*
 * Holds the vote popup's display state apart from any UI. ApplyState opens the voting card from
 * server data, ApplyResult switches to a timed result line, and Tick counts both down each frame.
 * Every visible change increments Version, so a view can redraw only when Version differs from the
 * one it last drew.
 */
namespace QuotaRevive.Logic
{
    /// <summary>What the vote popup shows: the voting card, then the result line for 4 seconds.</summary>
    public sealed class VotePopupModel
    {
        public const float ResultSeconds = 4f;

        private PopupStateData data = new PopupStateData();
        private float secondsLeft;
        private float resultLeft;
        /// <summary>
        /// The timer text as last drawn. It lets Tick increment Version only when the shown text
        /// would change, not on every frame.
        /// </summary>
        private string shownTimer = "";

        public bool Visible { get; private set; }
        public PopupPhase Phase { get; private set; }
        public string Header { get; private set; } = "";
        public bool ResultPassed { get; private set; }
        public int MyVote { get; private set; }
        public int Version { get; private set; }

        public bool CanVote => Visible && Phase == PopupPhase.Voting && data.CanVote;
        public float Alpha => Visible ? 1f : 0f;
        public float Progress => PopupFormat.Progress(secondsLeft, data.Duration);
        public string TimerText => PopupFormat.Timer(secondsLeft);
        public string CountsText => PopupFormat.Counts(data.Yes, data.No, data.Needed);
        public string YesButton(string key) => PopupFormat.Button(key, data.YesLabel, MyVote == 1);
        public string NoButton(string key) => PopupFormat.Button(key, data.NoLabel, MyVote == 2);

        public void ApplyState(PopupStateData d)
        {
            data = d;
            // The countdown restarts from the server's SecondsLeft on every state, so drift in
            // local ticks is corrected at each update.
            secondsLeft = d.SecondsLeft;
            MyVote = d.MyVote;
            Header = d.Header;
            Phase = PopupPhase.Voting;
            Visible = true;
            Changed();
        }

        public void ApplyResult(string text, bool passed)
        {
            Header = text;
            ResultPassed = passed;
            // Counts down from 4 seconds, after which Tick calls Close. With ticks of 1/60 s the
            // popup hides after about 240 ticks.
            resultLeft = ResultSeconds;
            Phase = PopupPhase.Result;
            Visible = true;
            Changed();
        }

        public void Close()
        {
            Visible = false;
            Changed();
        }

        public void SetMyVote(int vote)
        {
            MyVote = vote;
            Changed();
        }

        public void Tick(float dt)
        {
            if (!Visible) return;
            if (Phase == PopupPhase.Result)
            {
                resultLeft -= dt;
                if (resultLeft <= 0f) Close();
                return;
            }
            // The voting card is never closed here when secondsLeft runs out. It stays until
            // ApplyResult or Close arrives.
            secondsLeft -= dt;
            if (TimerText != shownTimer) Changed();
        }

        private void Changed()
        {
            shownTimer = TimerText;
            Version++;
        }
    }
}
