/*
 * Shows and hides registered objects on a day-or-night schedule read from Sun.sun's local time,
 * with night running from 18 up to 7. Add records each object with a renderer used to judge
 * visibility, and Update toggles the objects every frame.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace GalroLin
{
    internal class KennelHours : MonoBehaviour
    {
        private readonly List<GameObject> _who = new List<GameObject>();
        private readonly List<Renderer> _seen = new List<Renderer>();
        private readonly List<bool> _byDay = new List<bool>();

        internal static bool Night => Sun.sun != null && (Sun.sun.localTime >= 18f || Sun.sun.localTime < 7f);

        internal void Add(GameObject go, bool byDay)
        {
            Renderer r = go.GetComponent<Renderer>();
            if (r == null)
            {
                // Falls back to a child renderer, including inactive ones. The three lists stay
                // index-aligned.
                r = go.GetComponentInChildren<Renderer>(true);
            }
            _who.Add(go);
            _seen.Add(r);
            _byDay.Add(byDay);
        }

        // An animal is only put away while nobody can see it vanish.
        private void Update()
        {
            if (Sun.sun == null) return;
            bool night = Night;
            for (int i = 0; i < _who.Count; i++)
            {
                GameObject animal = _who[i];
                if (animal == null) continue;
                // An object belongs out when its byDay flag differs from night, so day objects
                // show by day and the others by night. Showing happens at once, but hiding waits
                // until the renderer is unseen or missing.
                if (_byDay[i] != night)
                {
                    if (!animal.activeSelf) animal.SetActive(true);
                }
                else if (animal.activeSelf && (_seen[i] == null || !_seen[i].isVisible))
                {
                    animal.SetActive(false);
                }
            }
        }
    }
}
