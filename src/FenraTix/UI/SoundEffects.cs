using FenraTix.Game;
using FenraTix.Simulation;
using FenraTix.Simulation.Entities;
using FenraTix.Simulation.Items;
using UnityEngine;

namespace FenraTix.UI;

/// <summary>
/// Sounds the game plays itself: building and removing, clicks, a chime, a fanfare —
/// and a little ambience, wind outside and a faint hum near busy machines.
/// Everything is generated, so there are no audio files.
/// </summary>
public sealed class SoundEffects : System.IDisposable
{
  private const int Rate = 44100;
  /// <summary>Burst building (hundreds of pieces) shouldn't make hundreds of sounds too.</summary>
  private const float MinSecondsBetweenBuildSounds = 0.06f;

  private readonly SimulationRunner _runner;
  private readonly AudioSource _source;
  private readonly AudioClip _place;
  private readonly AudioClip _remove;
  private readonly AudioClip _click;
  private readonly AudioClip _chime;
  private readonly AudioClip _fanfare;
  private float _lastBuildSound;

  private readonly AudioSource _wind;
  private readonly AudioSource _hum;
  private float _nextAmbientCheck;
  private float _humTarget;


  public SoundEffects(SimulationRunner runner)
  {
    _runner = runner;
    var holder = new GameObject("Sound effects");
    _source = holder.AddComponent<AudioSource>();
    _source.playOnAwake = false;
    _source.spatialBlend = 0f; // everything is played right next to the camera anyway

    _place = Make("Place", .12f, (t, d) => Thump(t, 150, 22) + Noise(t) * .15f * Fade(t, 30));
    _remove = Make("Remove", .18f, (t, d) => Thump(t, 95 - t * 120, 14) + Noise(t) * .25f * Fade(t, 18));
    _click = Make("Click", .04f, (t, d) => Mathf.Sin(t * Mathf.PI * 2 * 1400) * Fade(t, 90) * .5f);
    _chime = Make("Chime", 1.1f, (t, d) => Notes(t, [523.25f, 659.25f, 783.99f], 0.16f));
    _fanfare = Make("Fanfare", 1.8f, (t, d) => Notes(t, [392f, 523.25f, 659.25f, 783.99f, 1046.5f], 0.18f));

    _wind = Loop(holder, Make("Wind", 8f, (t, d) => Wind(t, d)), 0.12f);
    // Starts silent; Update raises it when machines are busy nearby.
    _hum = Loop(holder, Make("Factory hum", 2f, (t, d) => Hum(t)), 0);

    runner.World.EntityAdded += OnAdded;
    runner.World.EntityRemoved += OnRemoved;
  }


  /// <summary>Called every frame while playing, with the camera's centre (for ambience).</summary>
  public void Update(Vector3 focus, float distance)
  {
    // Wind rises as the camera climbs away from the box.
    var highness = Mathf.Clamp01(distance / 300f);
    // Volume eases toward the target rather than jumping; unscaled time keeps it moving while the
    // game is paused.
    _wind.volume = Mathf.Lerp(_wind.volume, 0.08f + highness * 0.25f, Time.unscaledDeltaTime * 2f);

    if (Time.unscaledTime >= _nextAmbientCheck)
    {
      // Scanning every entity runs only twice a second, not every frame.
      _nextAmbientCheck = Time.unscaledTime + 0.5f;
      var working = 0;
      foreach (var entity in _runner.World.Entities)
      {
        var busy = entity is CrafterEntity crafter && crafter.IsWorking
                  || entity is DrillEntity drill && !drill.IsBlocked && drill.PowerSatisfaction > 0
                  || entity is StokerBoilerEntity stoker && stoker.OutputKw > 0;
        // Distance is measured flat on X and Z, so height doesn't matter; comparing squared values
        // skips the square root for the 40-unit radius.
        if (busy
          && (new Vector3(entity.Origin.X, 0, entity.Origin.Z) - new Vector3(focus.x, 0, focus.z)).sqrMagnitude < 40f * 40f)
        {
          working++;
        }
      }
      // Twelve busy machines nearby reach full hum, which is quieter the higher the camera; e.g. 6
      // machines at height 0 gives 0.175.
      _humTarget = Mathf.Clamp01(working / 12f) * 0.35f * (1f - highness);
    }
    _hum.volume = Mathf.Lerp(_hum.volume, _humTarget, Time.unscaledDeltaTime * 1.5f);
  }


  /// <summary>A UI click, from the menus rather than the world.</summary>
  public void Click() => _source.PlayOneShot(_click, 0.5f);

  /// <summary>A short rising chime.</summary>
  public void Chime() => _source.PlayOneShot(_chime, 0.8f);

  /// <summary>A longer fanfare, for anything worth lingering for.</summary>
  public void Fanfare() => _source.PlayOneShot(_fanfare, 0.9f);


  /// <summary>Stops listening and frees the generated clips and their holder.</summary>
  public void Dispose()
  {
    // Unsubscribing first stops world events reaching a source that is about to be destroyed.
    if (_runner != null && _runner.World is not null)
    {
      _runner.World.EntityAdded -= OnAdded;
      _runner.World.EntityRemoved -= OnRemoved;
    }
    foreach (var clip in new[] { _place, _remove, _click, _chime, _fanfare, _wind.clip, _hum.clip })
    {
      Object.Destroy(clip);
    }
    // Destroying the holder also removes the two looping sources attached to it.
    if (_source != null) Object.Destroy(_source.gameObject);
  }


  private void OnAdded(Entity entity) => BuildSound(_place, entity);
  private void OnRemoved(Entity entity) => BuildSound(_remove, entity);

  private void BuildSound(AudioClip clip, Entity entity)
  {
    // Trains run themselves; their holders aren't something the player built.
    if (entity is TrainEntity || Time.unscaledTime - _lastBuildSound < MinSecondsBetweenBuildSounds)
    {
      return;
    }
    _lastBuildSound = Time.unscaledTime;
    // Conveyors, pipes and rails are laid in long runs, so they play at half the volume of other
    // pieces.
    _source.PlayOneShot(clip, entity is ConveyorEntity or PipeEntity or RailEntity ? .35f : .7f);
  }


  // --- generating the sounds --------------------------------------------------------------

  private static AudioClip Make(string name, float seconds, System.Func<float, float, float> wave)
  {
    // At 44100 Hz, a 0.12 s clip is 5292 samples; the cast truncates any fraction.
    var count = (int)(seconds * Rate);
    var data = new float[count];
    for (var i = 0; i < count; i++)
    {
      var t = i / (float)Rate;
      // Clamped to the valid sample range, then ramped to zero over the last 1/40 s (25 ms) so a
      // clip never ends mid-wave.
      data[i] = Mathf.Clamp(wave(t, seconds), -1f, 1f) * Mathf.Clamp01((seconds - t) * 40); // no click at the end
    }
    var clip = AudioClip.Create(name, count, 1, Rate, false);
    clip.SetData(data, 0);
    return clip;
  }

  private static AudioSource Loop(GameObject holder, AudioClip clip, float volume)
  {
    var source = holder.AddComponent<AudioSource>();
    source.clip = clip;
    source.loop = true;
    source.volume = volume;
    source.spatialBlend = 0;
    source.Play();
    return source;
  }

  /// <summary>Gusting: a slow swell over bumpier low noise, which the looping math keeps seamless.</summary>
  private static float Wind(float t, float length)
  {
    // Two and three whole cycles per clip length end exactly where they began, so the loop joins
    // without a jump.
    var swell = .6f + .4f * Mathf.Sin(t / length * Mathf.PI * 2 * 2) * Mathf.Sin(t / length * Mathf.PI * 2 * 3);
    var rush = Mathf.PerlinNoise(t * 7, .3f) - .5f + (Mathf.PerlinNoise(t * 31, 1.7f) - .5f) * .5f;
    // Ramps over the first and last half second, e.g. 0.25 s in gives half volume.
    var edge = Mathf.Clamp01(Mathf.Min(t, length - t) * 2); // fades in/out
    return rush * swell * edge * 1.2f;
  }

  /// <summary>The low rumble of machinery.</summary>
  private static float Hum(float t) =>
    .35f * Mathf.Sin(t * Mathf.PI * 2 * 55)
    + .2f * Mathf.Sin(t * Mathf.PI * 2 * 110)
    + .08f * Mathf.Sin(t * Mathf.PI * 2 * 165)
    + .04f * Mathf.Sin(t * Mathf.PI * 2 * 880) * (.5f + .5f * Mathf.Sin(t * Mathf.PI * 2 * 2));

  private static float Fade(float t, float speed) => Mathf.Exp(-t * speed);

  private static float Thump(float t, float frequency, float decay) =>
    Mathf.Sin(t * Mathf.PI * 2 * frequency) * Fade(t, decay) * .8f;

  private static float Noise(float t) =>
    // Deterministic "noise" — a random call would make the clip slightly different every run.
    Mathf.Sin(t * 91234.5f) * Mathf.Sin(t * 47831.3f);

  /// <summary>A little tune: notes in sequence, each decaying on its own.</summary>
  private static float Notes(float t, float[] notes, float step)
  {
    var value = 0f;
    for (var i = 0; i < notes.Length; i++)
    {
      // Each note starts one step later; with step 0.16 the third note begins at 0.32 s.
      var when = t - i * step;
      if (when >= 0f)
      {
        var tone = Mathf.Sin(when * Mathf.PI * 2 * notes[i])
                  + .3f * Mathf.Sin(when * Mathf.PI * 2 * notes[i] * 2); // a softer octave up
        // Each note fades on its own clock from its start, so notes overlap into a chord.
        value += tone * Fade(when, 3.5f) * .28f;
      }
    }
    return value;
  }
}
