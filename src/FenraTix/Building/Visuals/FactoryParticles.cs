/*
 * Spawns smoke, steam and spark particles from registered emitter points, and moves, scales and
 * recycles them in each Tick. Emitters are keyed by id. Tick grows each emitter's fractional spawn
 * budget only while it is near the camera and the working callback returns true for it. Live
 * particles sit in one list and go back to a per-kind stack when they expire. New transforms come
 * from the create callback only when that stack is empty.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace FenraTix.Building.Visuals
{
    /// <summary>
    /// All factory effects share one camera-facing quad mesh and one material.
    /// A fixed population recycles itself — no per-hit allocations, no
    /// per-building particle systems.
    /// </summary>
    public sealed class FactoryParticles
    {
        /// <summary>
        /// Kind values index Rates, Lives and _pools.
        /// </summary>
        public const int Smoke = 0, Steam = 1, Sparks = 2;
        private const int MaxLive = 600;
        private const float Range = 180f;
        /// <summary>
        /// Particles per second per emitter, by kind.
        /// </summary>
        private static readonly float[] Rates = { 5f, 9f, 14f };
        /// <summary>
        /// Base lifetime in seconds, scaled by a random factor between 0.75 and 1.25 at spawn.
        /// </summary>
        private static readonly float[] Lives = { 3.2f, 2.2f, 0.9f };

        private readonly Func<int, Transform> _create;
        private readonly List<Particle> _live = new();
        private readonly Stack<Particle>[] _pools = { new(), new(), new() };
        private readonly Dictionary<long, Emitter> _emitters = new();

        public FactoryParticles(Func<int, Transform> create) => _create = create;
        /// <summary>
        /// Adding an id that already exists replaces its emitter and resets its spawn budget.
        /// </summary>
        public void Add(long id, Transform point, int kind) => _emitters[id] = new Emitter(point, kind);
        public void Remove(long id) => _emitters.Remove(id);

        public void Tick(float deltaTime, Vector3 camera, Func<long, bool> working)
        {
            foreach (var kv in _emitters)
            {
                var emitter = kv.Value;
                // Clearing Due here stops an idle or distant emitter from bursting with saved-up
                // particles when it resumes.
                if (emitter.Point == null || (emitter.Point.position - camera).sqrMagnitude > Range * Range || !working(kv.Key))
                {
                    emitter.Due = 0f;
                    continue;
                }
                // Example: smoke at 5 per second with 0.1 s frames adds 0.5 per frame, so one
                // particle spawns every second frame.
                emitter.Due += deltaTime * Rates[emitter.Kind];
                // At the MaxLive cap the loop stops but Due keeps growing, so the backlog spawns
                // once slots free up.
                while (emitter.Due >= 1f && _live.Count < MaxLive)
                {
                    emitter.Due -= 1f;
                    Spawn(emitter.Kind, emitter.Point.position);
                }
            }

            // Walking backwards lets the swap-with-last removal below drop items without skipping
            // any. List order is not kept.
            for (int i = _live.Count - 1; i >= 0; i--)
            {
                var p = _live[i];
                p.Age += deltaTime;
                if (p.Age >= p.Life)
                {
                    p.Transform.gameObject.SetActive(false);
                    _pools[p.Kind].Push(p);
                    _live[i] = _live[^1];
                    _live.RemoveAt(_live.Count - 1);
                    continue;
                }
                float fade = p.Age / p.Life;
                if (p.Kind == Sparks) p.Velocity += Vector3.down * (6f * deltaTime);
                else p.Velocity += new Vector3(0.35f, 0f, 0.15f) * deltaTime;
                p.Transform.position += p.Velocity * deltaTime;
                // Example: smoke at half its life scales by Lerp(0.25, 1, 0.5) = 0.625 times (1 -
                // 0.25 * 0.6) = 0.85, about 0.53. Sparks simply shrink from 0.08 to zero.
                float scale = p.Kind == Sparks ? 0.08f * (1f - fade)
                    : Mathf.Lerp(0.25f, p.Kind == Smoke ? 1f : 0.8f, fade) * (1f - fade * fade * 0.6f);
                p.Transform.localScale = Vector3.one * scale;
                p.Transform.Rotate(p.Spin * deltaTime, Space.Self);
            }
        }

        private void Spawn(int kind, Vector3 at)
        {
            var particle = _pools[kind].Count > 0 ? _pools[kind].Pop() : new Particle(_create(kind), kind);
            particle.Age = 0f;
            particle.Life = Lives[kind] * UnityEngine.Random.Range(0.75f, 1.25f);
            Vector3 random = UnityEngine.Random.insideUnitSphere;
            // Sparks burst upward and sideways. Smoke and steam rise slowly, with steam rising
            // faster.
            particle.Velocity = kind == Sparks
                ? new Vector3(random.x * 2.5f, 2.5f + Mathf.Abs(random.y) * 2f, random.z * 2.5f)
                : new Vector3(random.x * 0.2f, kind == Steam ? 1.6f : 1.1f, random.z * 0.2f);
            particle.Spin = random * 90f;
            particle.Transform.SetPositionAndRotation(at + random * 0.1f, Quaternion.Euler(random * Range));
            particle.Transform.localScale = Vector3.one * 0.2f;
            particle.Transform.gameObject.SetActive(true);
            _live.Add(particle);
        }

        /// <summary>
        /// Due holds the fractional particles owed between frames.
        /// </summary>
        private sealed class Emitter
        {
            public Emitter(Transform point, int kind) { Point = point; Kind = kind; }
            public Transform Point { get; }
            public int Kind { get; }
            public float Due { get; set; }
        }

        private sealed class Particle
        {
            public Particle(Transform transform, int kind) { Transform = transform; Kind = kind; }
            public Transform Transform { get; }
            public int Kind { get; }
            public float Age { get; set; }
            public float Life { get; set; }
            public Vector3 Velocity { get; set; }
            public Vector3 Spin { get; set; }
        }
    }
}
