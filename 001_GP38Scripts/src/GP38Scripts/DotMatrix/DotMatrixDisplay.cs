/*
 * Drives a grid of child renderers as a dot-matrix sign. Messages are queued, and each frame the
 * current one is advanced, redrawn from scratch and checked for removal. EnqueueMessage and
 * SkipMessage only change which message is current. Update pulls the next queued message when none
 * is current and hands it to UpdateCurrentMessage, which takes the flashing, scrolling or static
 * path. Each redraw clears all dots, then lights only the dots of visible characters by overriding
 * a dot's main texture through a property block; removing that block turns the dot off.
 */
using System.Collections.Generic;
using UnityEngine;

namespace GP38Scripts.DotMatrix
{
    public class DotMatrixDisplay : MonoBehaviour
    {
        public int width = 50;
        public int height = 7;
        public float scrollSpeed = 40f;
        public float staticScrollSpeed = 40f;
        public float staticScrollPauseTime = 1f;
        public Texture2D onTexture;

        /// <summary>
        /// Non-urgent messages wait here in arrival order; one is taken out only when no message is
        /// current.
        /// </summary>
        private Queue<DotMatrixMessage> messageQueue = new Queue<DotMatrixMessage>();
        private DotMatrixMessage currentMessage = null;
        /// <summary>
        /// Single slot for the message an urgent one interrupted; a later urgent arrival overwrites
        /// it with whatever was current at that moment.
        /// </summary>
        private DotMatrixMessage previousMessage = null;
        private Renderer[] dotRenderers;
        /// <summary>
        /// One block is reused for every lit dot and refilled from each renderer before the texture
        /// is set.
        /// </summary>
        private MaterialPropertyBlock propertyBlock;
        private Material sharedMaterial;
        private static readonly int MainTexProperty = Shader.PropertyToID("_MainTex");
        private static readonly Dictionary<char, bool[,]> CharacterPatterns = DotMatrixPatterns.Characters;

        void Start()
        {
            InitializeDisplay();
        }

        /// <summary>
        /// clearsQueue drops the queue, the current message and the saved one before the new
        /// message is placed, so it becomes the only message. An urgent message becomes current at
        /// once, without waiting for Update; a non-urgent one waits in the queue.
        /// </summary>
        public void EnqueueMessage(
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
            DotMatrixMessage newMessage = new DotMatrixMessage(
                text, 
                isScrolling, 
                isFlashing, 
                flashFrequency, 
                isUrgent, 
                clearsQueue, 
                displayTime, 
                scrollRepeatCount,
                clearBeforeNext,
                clearTime
            );

            if (clearsQueue)
            {
                messageQueue.Clear();
                currentMessage = null;
                previousMessage = null;
            }

            if (isUrgent)
            {
                if (currentMessage != null)
                {
                    // Keeping the interrupted message lets it come back once the urgent one ends.
                    previousMessage = currentMessage;
                }
                currentMessage = newMessage;
            }
            else
            {
                messageQueue.Enqueue(newMessage);
            }
        }

        /// <summary>
        /// Restores the interrupted message as it was, without Reset, so it continues from its
        /// saved scroll and timing state.
        /// </summary>
        public void SkipMessage()
        {
            if (currentMessage != null)
            {
                if (currentMessage.IsUrgent && previousMessage != null)
                {
                    currentMessage = previousMessage;
                    previousMessage = null;
                }
                else
                {
                    currentMessage = null;
                }
            }
        }

        private void Update()
        {
            if (currentMessage == null && messageQueue.Count > 0)
            {
                currentMessage = messageQueue.Dequeue();
                // Runtime state is zeroed here, so a dequeued message starts from its first frame;
                // urgent messages skip this step but are newly constructed.
                currentMessage.Reset();
            }

            if (currentMessage != null)
            {
                UpdateCurrentMessage();
            }
        }

        private void UpdateCurrentMessage()
        {
            currentMessage.TimeDisplayed += Time.deltaTime;

            if (currentMessage.IsFlashing)
            {
                // Example: FlashFrequency 2 toggles every 0.5 s, giving one full on/off cycle per
                // second; with 0 the threshold is infinite and visibility never toggles.
                float elapsed = Time.time - currentMessage.LastFlashTime;
                if (elapsed >= 1f / currentMessage.FlashFrequency)
                {
                    currentMessage.IsFlashVisible = !currentMessage.IsFlashVisible;
                    currentMessage.LastFlashTime = Time.time;
                }

                // While hidden, the early return leaves the scroll position untouched and skips
                // the removal check, although TimeDisplayed keeps growing.
                if (!currentMessage.IsFlashVisible)
                {
                    Clear();
                    return;
                }
            }

            if (currentMessage.IsScrolling)
            {
                HandleScrollingMessage();
            }
            else
            {
                HandleStaticMessage();
            }

            if (currentMessage.ShouldRemove(width))
            {
                if (currentMessage.IsUrgent && previousMessage != null)
                {
                    currentMessage = previousMessage;
                    previousMessage = null;
                    // Unlike SkipMessage, an urgent message that ends on its own restarts the
                    // interrupted message from its beginning.
                    currentMessage.Reset();
                }
                else
                {
                    currentMessage = null;
                }
            }
        }

        /// <summary>
        /// Reset zeroes the position, so the first pass starts with the text at the left edge; each
        /// repeat re-enters from the right edge at width.
        /// </summary>
        private void HandleScrollingMessage()
        {
            currentMessage.ScrollPosition -= scrollSpeed * Time.deltaTime;
            // Each character takes 5 lit columns plus 1 gap column. Example: "HI" is 12 wide; with
            // scrollSpeed 40 the first pass takes 0.3 s, and a repeat from width 50 takes (50 +
            // 12) / 40 = 1.55 s.
            float textWidth = currentMessage.Text.Length * 6;

            if (currentMessage.ScrollPosition < -textWidth)
            {
                currentMessage.CurrentScrollCount++;
                // After the final pass the position stays off-screen, and ShouldRemove sees
                // CurrentScrollCount >= ScrollRepeatCount in the same frame.
                if (currentMessage.CurrentScrollCount < currentMessage.ScrollRepeatCount)
                {
                    currentMessage.ScrollPosition = width;
                }
            }

            Clear();
            DrawScrollingText(currentMessage.Text, currentMessage.ScrollPosition);
        }

        private void HandleStaticMessage()
        {
            // While clearing, the display stays blank and the elapsed clear time grows until
            // ShouldRemove ends the message.
            if (currentMessage.IsClearing)
            {
                Clear();
                currentMessage.ClearTimeElapsed += Time.deltaTime;
                return;
            }

            Clear();
            float textWidth = currentMessage.Text.Length * 6;

            if (textWidth <= width)
            {
                // Example: "HELLO" is 30 columns wide, so on a 50-wide display it starts at (50 -
                // 30) / 2 = 10.
                float centerPosition = (width - textWidth) / 2f;
                DrawScrollingText(currentMessage.Text, centerPosition);
            }
            else
            {
                // Text too wide to fit cycles through four steps: a pause at the start, a scroll
                // left at staticScrollSpeed, a pause at the end, then a jump back to the start.
                // This repeats until the message is removed.
                if (!currentMessage.HasStartedScrolling)
                {
                    currentMessage.StaticScrollPauseTime += Time.deltaTime;
                    if (currentMessage.StaticScrollPauseTime >= staticScrollPauseTime)
                    {
                        currentMessage.HasStartedScrolling = true;
                        currentMessage.StaticScrollPauseTime = 0f;
                    }
                    DrawScrollingText(currentMessage.Text, 0);
                }
                else if (!currentMessage.HasReachedEnd)
                {
                    currentMessage.ScrollPosition -= staticScrollSpeed * Time.deltaTime;
                    // The stop point lines up the last column with the right edge. Example: 10
                    // characters are 60 wide, so on width 50 it stops at -10, reached after 0.25 s
                    // at speed 40.
                    if (currentMessage.ScrollPosition <= -(textWidth - width))
                    {
                        currentMessage.ScrollPosition = -(textWidth - width);
                        currentMessage.HasReachedEnd = true;
                        currentMessage.StaticScrollPauseTime = 0f;
                    }
                    DrawScrollingText(currentMessage.Text, currentMessage.ScrollPosition);
                }
                else
                {
                    currentMessage.StaticScrollPauseTime += Time.deltaTime;
                    if (currentMessage.StaticScrollPauseTime >= staticScrollPauseTime)
                    {
                        currentMessage.ScrollPosition = 0f;
                        currentMessage.HasStartedScrolling = false;
                        currentMessage.HasReachedEnd = false;
                        currentMessage.StaticScrollPauseTime = 0f;
                    }
                    DrawScrollingText(currentMessage.Text, currentMessage.ScrollPosition);
                }
            }
        }

        private void InitializeDisplay()
        {
            // The array is sized once from width and height, and SetDot indexes it with their
            // current values, so they are expected to stay unchanged after Start.
            dotRenderers = new Renderer[width * height];
            propertyBlock = new MaterialPropertyBlock();

            Transform firstDot = transform.Find("Dot.000");
            if (firstDot != null)
            {
                Renderer firstRenderer = firstDot.GetComponent<Renderer>();
                if (firstRenderer != null)
                {
                    sharedMaterial = firstRenderer.sharedMaterial;
                }
            }

            for (int i = 0; i < width * height; i++)
            {
                // Children are looked up by three-digit names from Dot.000 upward. Index i is
                // column i / height and row i % height, matching SetDot's x * height + y. A
                // missing dot leaves a null slot that drawing later skips.
                string dotName = $"Dot.{i:000}";
                Transform dot = transform.Find(dotName);
                if (dot != null)
                {
                    dotRenderers[i] = dot.GetComponent<Renderer>();
                }
                else
                {
                    Debug.LogError($"Could not find dot: {dotName}");
                }
            }
        }

        private void DrawScrollingText(string text, float startXPosition)
        {
            // Flooring keeps fractional positions moving left consistently: -0.5 becomes -1, not
            // 0.
            int xOffset = Mathf.FloorToInt(startXPosition);

            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // A character with no pattern entry is not drawn but still takes up its six
                // columns, because charX comes from i.
                if (CharacterPatterns.TryGetValue(c, out bool[,] pattern))
                {
                    int charX = xOffset + (i * 6);
                    // Characters off the right edge or far off the left are skipped; DrawCharacter
                    // clips partly visible ones column by column.
                    if (charX + 5 >= 0 && charX < width)
                    {
                        DrawCharacter(pattern, charX);
                    }
                }
            }
        }

        private void DrawCharacter(bool[,] pattern, int startX)
        {
            for (int x = 0; x < 5; x++)
            {
                // Rows are fixed at 7 and pattern is indexed [row, column]; SetDot drops any row
                // at or beyond height.
                for (int y = 0; y < 7; y++)
                {
                    int drawX = startX + x;
                    if (drawX >= 0 && drawX < width)
                    {
                        SetDot(drawX, y, pattern[y, x]);
                    }
                }
            }
        }

        private void SetDot(int x, int y, bool state)
        {
            if (x < 0 || x >= width || y < 0 || y >= height)
                return;

            int index = x * height + y;
            if (dotRenderers[index] != null)
            {
                if (state)
                {
                    dotRenderers[index].GetPropertyBlock(propertyBlock);
                    propertyBlock.SetTexture(MainTexProperty, onTexture);
                    dotRenderers[index].SetPropertyBlock(propertyBlock);
                }
                else
                {
                    // Removing the block returns the dot to its shared-material look, which is the
                    // unlit state.
                    dotRenderers[index].SetPropertyBlock(null);
                }
            }
        }

        /// <summary>
        /// Each frame starts from this blank state, since drawing only ever switches dots on.
        /// </summary>
        private void Clear()
        {
            for (int i = 0; i < dotRenderers.Length; i++)
            {
                if (dotRenderers[i] != null)
                {
                    dotRenderers[i].SetPropertyBlock(null);
                }
            }
        }
    }
}
