// Stand-in for PEAK's own game classes (Assembly-CSharp), in the global namespace as in the game: only what
// FogPetrify patches and reads, doing the game's part of the fog in its plainest form.
using UnityEngine;

public class CharacterAfflictions
{
    public enum STATUSTYPE
    {
        Injury,
        Hunger,
        Cold,
        Poison,
        Drowsy,
        Hot,
        Spores,
        PreventHighAltitude,
    }

    private readonly float[] currentStatuses = new float[8];

    public float GetCurrentStatus(STATUSTYPE statusType) => currentStatuses[(int)statusType];

    public void AddStatus(STATUSTYPE statusType, float amount) => currentStatuses[(int)statusType] += amount;
}

public class FogSphere
{
    public MaterialPropertyBlock mpb = new();
    public Renderer rend = new();

    /// <summary>The local character's afflictions while that character stands in the fog, else null.</summary>
    public CharacterAfflictions? localCharacterInFog;

    public void SetSharderVars()
    {
        mpb.SetFloat("_DistanceVisibilityOffset", 30f);
        localCharacterInFog?.AddStatus(CharacterAfflictions.STATUSTYPE.Cold, 0.0105f * Time.deltaTime);
        rend.SetPropertyBlock(mpb);
    }
}

public class OrbFogHandler
{
    public float speed = 0.3f;
    public float maxWaitTime = 500f;
    public float currentWaitTime;
    public float currentSize = 1000f;

    public void Start() { }

    /// <summary>Waits maxWaitTime seconds, then closes the fog in at speed.</summary>
    public void Update()
    {
        if (currentWaitTime < maxWaitTime) currentWaitTime += Time.deltaTime;
        else currentSize -= speed * Time.deltaTime;
    }
}
