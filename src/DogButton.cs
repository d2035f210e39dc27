/*
 * Runs the game's pointer button through delegates. A click plays the UI click sound and runs
 * click, and a held item goes to itemClick. Each late update copies look's text and hint into the
 * button's look text and description.
 */
using System;
using UnityEngine;

namespace GalroLin
{
    internal class DogButton : GoPointerButton
    {
        internal Action click;
        internal Func<string> look;
        internal string hint;
        internal Func<PickupableItem, bool> itemClick;
        private int _fired = -1;

        // With something in hand the click goes to OnItemClick instead.
        public override void OnActivate(GoPointer activatingPointer)
        {
            if (itemClick != null && activatingPointer != null && activatingPointer.GetHeldItem() != null) return;
            Fire();
        }

        public override bool OnItemClick(PickupableItem heldItem)
        {
            if (itemClick == null) return false;
            // A handler that throws is logged and answered with false, as if the item were not
            // taken.
            try { return itemClick(heldItem); }
            catch (Exception ex) { GalroLinPlugin.Log.LogWarning("GalroLin: feeding - " + ex.Message + "\n" + ex.StackTrace); return false; }
        }

        private void Fire()
        {
            // The frame stamp is set before click is checked, so at most one click runs per frame,
            // however many activations arrive in it.
            if (_fired == Time.frameCount) return; _fired = Time.frameCount;
            if (click == null) return;
            try
            {
                if (UISoundPlayer.instance != null) UISoundPlayer.instance.PlayUIClickSound();
                click();
            }
            catch (Exception ex) { GalroLinPlugin.Log.LogWarning("GalroLin: a button - " + ex.Message + "\n" + ex.StackTrace); }
        }

        public override void ExtraLateUpdate()
        {
            base.ExtraLateUpdate();
            if (look != null) { string t = look(); if (lookText != t) lookText = t; }
            if (description != hint) description = hint;
        }
    }
}
