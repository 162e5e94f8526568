/*
 * Holds one sign message: its fixed settings, its upper-cased text and the mutable playback state
 * the display advances each frame. ShouldRemove decides from that state when the message is done,
 * and it may itself switch the message into a clearing phase, so it is called once per frame after
 * the state is updated. Reset returns all playback state to its starting values without touching
 * the settings.
 */
using System;

namespace GP38Scripts.DotMatrix
{
    public class DotMatrixMessage
    {
        public string Text { get; private set; }
        public bool IsScrolling { get; private set; }
        public bool IsFlashing { get; private set; }
        public float FlashFrequency { get; private set; }
        public bool IsUrgent { get; private set; }
        public bool ClearsQueue { get; private set; }
        public float DisplayTime { get; private set; }
        public int ScrollRepeatCount { get; private set; }
        public bool ClearBeforeNext { get; private set; }
        public float ClearTime { get; private set; }

        // Runtime state
        public float TimeDisplayed { get; set; } = 0f;
        public float ScrollPosition { get; set; } = 0f;
        public int CurrentScrollCount { get; set; } = 0;
        public bool IsFlashVisible { get; set; } = true;
        public float LastFlashTime { get; set; } = 0f;
        public float StaticScrollPauseTime { get; set; } = 0f;
        public bool IsClearing { get; set; } = false;
        public float ClearTimeElapsed { get; set; } = 0f;
        public bool HasReachedEnd { get; set; } = false;
        public bool HasStartedScrolling { get; set; } = false;

        public DotMatrixMessage(
            string text, 
            bool isScrolling = false, 
            bool isFlashing = false, 
            float flashFrequency = 1f,
            bool isUrgent = false,
            bool clearsQueue = false,
            float displayTime = -1f,
            int scrollRepeatCount = 1,
            bool clearBeforeNext = false,
            float clearTime = 1f)
        {
            // Text is stored upper-cased, so the display only looks up upper-case characters; a
            // null text throws here.
            Text = text.ToUpper();
            IsScrolling = isScrolling;
            IsFlashing = isFlashing;
            FlashFrequency = flashFrequency;
            IsUrgent = isUrgent;
            ClearsQueue = clearsQueue;
            DisplayTime = displayTime;
            ScrollRepeatCount = scrollRepeatCount;
            ClearBeforeNext = clearBeforeNext;
            ClearTime = clearTime;
        }

        /// <summary>
        /// The order of checks sets precedence: an active clearing phase decides alone, then a
        /// positive display time, then scroll passes. A static message with no positive DisplayTime
        /// never ends by itself.
        /// </summary>
        public bool ShouldRemove(int displayWidth)
        {
            // If we're already in clearing state
            if (IsClearing)
            {
                return ClearTimeElapsed >= ClearTime;
            }

            // Check display time
            if (DisplayTime > 0 && TimeDisplayed >= DisplayTime)
            {
                if (ClearBeforeNext)
                {
                    // Instead of ending, the message enters a blank phase of ClearTime seconds.
                    // Example: with DisplayTime 3 and ClearTime 1, a static message ends about 4 s
                    // after it started.
                    IsClearing = true;
                    return false;
                }
                return true;
            }

            // Check scroll counts
            if (IsScrolling)
            {
                return CurrentScrollCount >= ScrollRepeatCount;
            }

            return false;
        }

        /// <summary>
        /// Settings stay as constructed; only the playback state returns to the values its
        /// initializers give.
        /// </summary>
        public void Reset()
        {
            TimeDisplayed = 0f;
            ScrollPosition = 0f;
            CurrentScrollCount = 0;
            IsFlashVisible = true;
            LastFlashTime = 0f;
            StaticScrollPauseTime = 0f;
            IsClearing = false;
            ClearTimeElapsed = 0f;
            HasReachedEnd = false;
            HasStartedScrolling = false;
        }
    }
}
