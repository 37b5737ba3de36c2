namespace Strategy.Client;

/// <summary>One runtime voice slot.</summary>
public sealed class VoiceState { public bool Active; public AudioCategory Category; public int Priority, Serial; }

/// <summary>Chooses which voice slot a new sound may use.</summary>
public static class AudioBudget
{
    public const int TotalVoices = 10, ReservedImportant = 2;
    /// <summary>Per-category voice ceiling.</summary>
    public static int Limit(AudioCategory category) => category switch
    { AudioCategory.Interface => 3, AudioCategory.Combat => 5, AudioCategory.Harvest => 2, _ => 4 };

    /// <summary>
    /// Returns a free slot, or the lowest-priority, oldest voice that may be replaced,
    /// or -1 when the request is refused.
    /// </summary>
    public static int Choose(VoiceState[] voices, AudioCategory category, int priority)
    {
        int sameCategory = 0, ordinary = 0, empty = -1;
        for (int i = 0; i < voices.Length; i++)
            if (!voices[i].Active) { if (empty < 0) empty = i; }
            else { if (voices[i].Category == category) sameCategory++; if (voices[i].Category != AudioCategory.Important) ordinary++; }
        bool overLimit = sameCategory >= Limit(category);
        // Ordinary sounds may hold at most all but two slots, so important cues always find room;
        // with 10 voices a ninth ordinary voice is refused a free slot.
        bool needsReserve = category != AudioCategory.Important && ordinary >= voices.Length - ReservedImportant;
        if (!overLimit && !needsReserve && empty >= 0) return empty;
        int replace = -1;
        for (int i = 0; i < voices.Length; i++)
        {
            VoiceState voice = voices[i];
            // Over the limit, only a voice of the same category may be taken; when the reserve
            // applies, important voices are never taken.
            if (!voice.Active || (overLimit && voice.Category != category) || (needsReserve && voice.Category == AudioCategory.Important)) continue;
            // Interface and important cues may also replace a cue of equal priority.
            bool replacesEqual = voice.Priority == priority && (category == AudioCategory.Interface || category == AudioCategory.Important);
            if (voice.Priority >= priority && !replacesEqual) continue;
            // Among candidates, the lowest priority wins and ties go to the smallest serial,
            // meaning the oldest.
            if (replace < 0 || voice.Priority < voices[replace].Priority || (voice.Priority == voices[replace].Priority && voice.Serial < voices[replace].Serial)) replace = i;
        }
        // -1 means every active voice outranks the request.
        return replace;
    }
}
