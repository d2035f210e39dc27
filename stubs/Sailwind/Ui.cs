// Stand-in for Sailwind's NotificationUi (the text shown to the player, raised as Shown) and UISoundPlayer (the interface sounds).
using System;
using UnityEngine;

public class NotificationUi : MonoBehaviour
{
    public static NotificationUi instance;

    // Each notification text, as it is shown; the host prints it.
    public static event Action<string> Shown;

    public string text = "";  // the notification on screen

    private void Awake()
    {
        instance = this;
    }

    public void ShowNotification(string newText)
    {
        text = newText;
        Shown?.Invoke(newText);
    }
}

public class UISoundPlayer : MonoBehaviour
{
    public static UISoundPlayer instance;

    public AudioSource source;
    public AudioClip clickSound;
    public AudioClip goldSound;

    private void Awake()
    {
        instance = this;
    }

    public void PlayUIClickSound()
    {
        Play(clickSound);
    }

    public void PlayGoldSound()
    {
        Play(goldSound);
    }

    private void Play(AudioClip clip)
    {
        if (source != null && clip != null)
        {
            source.PlayOneShot(clip);
        }
    }
}
