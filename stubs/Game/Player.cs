// Stands in for the player's side of the game: references, purse and market, day logs, sun and clock, floating origin, input.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class Refs
{
    public static PlayerControllerMirror observerMirror;
    public static Transform shiftingWorld;
}

// The player's body in the world; walking moves its transform.
public class PlayerControllerMirror : MonoBehaviour { }

public static class PlayerGold
{
    // One purse per currency.
    public static int[] currency = new int[4];
}

public class CurrencyMarket : MonoBehaviour
{
    public static CurrencyMarket instance;
    public float[] currentPrices = { 0.22f, 1.9f, 0.5f, 0.006f };
    private void Awake() { instance = this; }
}

public enum TransactionCategory { Other, ShipPurchases, Missions, Trade }

public class DayLog
{
    public readonly List<KeyValuePair<int, TransactionCategory>> transactions = new List<KeyValuePair<int, TransactionCategory>>();
    public void LogTransaction(int amount, TransactionCategory category) { transactions.Add(new KeyValuePair<int, TransactionCategory>(amount, category)); }
}

// Today's transactions per currency.
public class DayLogs : MonoBehaviour
{
    public static DayLogs instance;
    public DayLog[] dayLogs = { new DayLog(), new DayLog(), new DayLog(), new DayLog() };
    private void Awake() { instance = this; }
}

// The game's clock: globalTime is the hour of the day, running with Time at initialTimescale hours a second.
public class Sun : MonoBehaviour
{
    public static Sun sun;
    public float globalTime = 8f;
    public float initialTimescale = 0.008f;

    private void Awake() { sun = this; }

    private void Update()
    {
        if (GameState.playing) AddHours(Time.deltaTime * initialTimescale);
    }

    internal void AddHours(float hours)
    {
        globalTime += hours;
        while (globalTime >= 24f) { globalTime -= 24f; GameState.day++; }
    }

    // The player sleeps: the clock moves on by that many hours.
    public static void Sleep(float hours)
    {
        if (!sun) return;
        GameState.sleeping = true;
        sun.AddHours(hours);
        EngineLoop.Frame();
        GameState.sleeping = false;
    }
}

// Keeps the world near the origin; the stand-in does not shift, so the offset stays zero.
public class FloatingOriginManager : MonoBehaviour
{
    public static FloatingOriginManager instance;
    public static bool ShiftingThisFrame;
    public Vector3 outCurrentOffset;
    private bool shifting;

    private void Awake() { instance = this; }

    // Latitude-like (z) and longitude-like (x) degrees of a place.
    public Vector3 GetGlobeCoords(Transform t)
    {
        var real = t.position - outCurrentOffset;
        return new Vector3(real.x / 9000f, 0f, real.z / 9000f + 30f);
    }
}

public static class MouseLook
{
    public static bool looking = true, cursor;
    public static void ToggleMouseLook(bool on) { looking = on; }
    public static void ToggleMouseLookAndCursor(bool on) { looking = on; cursor = !on; }
}

// The game's keyboard, read from the engine's input.
public static class GameInput
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKey(KeyCode key) => Input.GetKey(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key) => Input.GetKeyDown(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyUp(KeyCode key) => Input.GetKeyUp(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetScrollAxis() => Input.mouseScrollDelta.y;
}

// The number keys pick the inventory slot in hand.
public class InventoryHotkeys : MonoBehaviour
{
    public int currentSlot;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        for (int i = 0; i < 9; i++)
            if (GameInput.GetKeyDown(KeyCode.Alpha1 + i)) { currentSlot = i; Debug.Log("[hotbar slot " + (i + 1) + "]"); }
    }
}

public class Hints : MonoBehaviour
{
    public static Hints instance;
    private bool inMissionUI;
    private void Awake() { instance = this; }
    internal void Forget() { inMissionUI = false; }
}
