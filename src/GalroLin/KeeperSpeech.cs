/*
 * Shows a speech bubble over this object while the main camera is within 4.5 units and Man, if
 * set, is active, stepping through Lines every seven seconds. Update drives the cycle and calls
 * Say, which wraps the text and sizes the background to fit.
 */
using System;
using System.Text;
using UnityEngine;

namespace GalroLin
{
    internal class KeeperSpeech : MonoBehaviour
    {
        private const float Near = 4.5f;
        private const float Lasts = 7f;
        private const float Wrap = 33f;

        internal GameObject Bubble;
        internal GameObject Man;
        internal Transform Back;
        internal Transform Tail;
        internal TextMesh Words;
        internal string[] Lines;

        private float _nextAt;
        private int _line = -1;

        internal void Saying(string[] lines)
        {
            // The check is by reference, so passing the same array again keeps the current line
            // and timer, while a new array resets _line to -1 so the next Update shows its first
            // entry.
            if (lines == Lines) return;
            Lines = lines;
            _line = -1;
        }

        private void Update()
        {
            Camera cam = Camera.main;
            bool close = cam != null
                && Vector3.Distance(cam.transform.position, transform.position) < Near
                && (Man == null || Man.activeSelf);
            if (Bubble.activeSelf != close)
            {
                Bubble.SetActive(close);
                // Resetting here makes the bubble restart from the first line each time the camera
                // comes near.
                _line = -1;
            }
            if (!close) return;
            if (_line < 0 || Time.time >= _nextAt)
            {
                _line = (_line + 1) % Lines.Length;
                _nextAt = Time.time + Lasts;
                Say(Lines[_line]);
            }
            Bubble.transform.rotation = cam.transform.rotation;
        }

        private void Say(string s)
        {
            StringBuilder text = new StringBuilder();
            int width = 0;
            int rows = 1;
            foreach (string word in s.Split(' '))
            {
                // Breaks before a word that would push the row past 33 characters, counting the
                // joining space: width 30 plus a 5-letter word gives 36, so a new row starts. A
                // longer word at the start of a row stays whole.
                if (width > 0 && width + 1 + word.Length > Wrap)
                {
                    text.Append('\n');
                    width = 0;
                    rows++;
                }
                else if (width > 0)
                {
                    text.Append(' ');
                    width++;
                }
                text.Append(word);
                width += word.Length;
            }
            Words.text = text.ToString();
            // Two rows give a height of 0.266, and raising the background by half that keeps it
            // growing upward from the tail.
            float height = rows * 0.088f + 0.09f;
            Back.localScale = new Vector3(1.32f, height, 0.015f);
            Back.localPosition = new Vector3(0f, height * 0.5f, 0f);
            Words.transform.localPosition = new Vector3(0f, height * 0.5f, -0.012f);
            Tail.localPosition = Vector3.zero;
        }
    }
}
