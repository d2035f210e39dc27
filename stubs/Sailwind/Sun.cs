// Stand-in for Sailwind's Sun, WeatherStorms and Wind: the clock (hours, rolling days into GameState.day), the weather and the wind.
using UnityEngine;

public class Sun : MonoBehaviour
{
    public static Sun sun;

    public float localTime = 10f;        // hour of the day, 0 to 24
    public float timescale = 1f / 120f;  // game hours per real second: a day in 48 minutes

    // The clock stands still when no game is being played, or while one loads.
    public static bool SunPaused()
    {
        return !GameState.playing || GameState.currentlyLoading;
    }

    private void Awake()
    {
        sun = this;
    }

    private void Update()
    {
        if (SunPaused())
        {
            return;
        }
        localTime += Time.deltaTime * timescale;
        while (localTime >= 24f)
        {
            localTime -= 24f;
            GameState.day++;
        }
    }
}

public class WeatherStorms : MonoBehaviour
{
    public static WeatherStorms instance;

    public string outCurrentWeather = "clear";  // clear, cloudy, rain or storm
    public float outCurrentLerp;                // how far into that weather, 0 to 1

    private void Awake()
    {
        instance = this;
    }

    // Rain falls in rain and storms, as hard as the weather has come on.
    private void Update()
    {
        bool wet = outCurrentWeather == "rain" || outCurrentWeather == "storm";
        GameState.rainIntensity = wet ? Mathf.Clamp01(outCurrentLerp) : 0f;
    }
}

public static class Wind
{
    public static Vector3 currentWind;  // the wind, metres a second, the way it blows
}
