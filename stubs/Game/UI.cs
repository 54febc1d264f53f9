// Stands in for the game's notifications (printed to the console) and its interface sounds (silent).
using System;
using UnityEngine;

public class NotificationUi : MonoBehaviour
{
    public static NotificationUi instance;
    // The text on screen now, empty once its time is up.
    public string shownText = "";
    public string lastText = "";
    private float until;

    private void Awake() { instance = this; }

    public void ShowNotification(string text) { ShowNotification(text, 4f); }

    public void ShowNotification(string text, float seconds)
    {
        shownText = lastText = text ?? "";
        until = Time.time + seconds;
        Console.WriteLine("[notification] " + shownText.Replace("\n", " / "));
    }

    private void Update()
    {
        if (shownText.Length > 0 && Time.time >= until) shownText = "";
    }

    internal static void Show(string text) { if (instance) instance.ShowNotification(text); }
}

public enum UISounds { Click, Open, Close, Gold, Parchment }

public class UISoundPlayer : MonoBehaviour
{
    public static UISoundPlayer instance;
    private void Awake() { instance = this; }
    public void PlayUISound(UISounds sound, float volume, float pitch) { }
    public void PlayOpenSound() { }
    public void PlayCloseSound() { }
    public void PlayGoldSound() { }
    public void PlayParchmentSound() { }
}
