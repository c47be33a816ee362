using MelonLoader;

// The loader creates the mod from this registration; name and version are those of the mod's own log line.
[assembly: MelonInfo(typeof(LimbsPlus.Main), "Limbs+", "2.0.0", null)]
