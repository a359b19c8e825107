/*
 * Builds and animates the cocoon sprite that covers a hero, and throws off shard particles when it
 * is hit or broken. Create assembles a root object with a pivot child holding the body renderer
 * and, when a flash material can be made, an overlay renderer above it. Punch and SetHealth only
 * set state; Update eases that state back to rest each frame and turns it into scale, jitter,
 * rotation and color on the pivot. Sprites and the flash material are built on first use and kept
 * in static fields shared by every cocoon.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
 
namespace EnemySyncRevamped.Client
{
    internal sealed class CocoonVisual : MonoBehaviour
    {
        /// <summary>
        /// Pixels per world unit for the embedded image; the drawn fallback uses 32 instead.
        /// </summary>
        private const float PixelsPerUnit = 100f;

        private static Sprite _sprite;
        private static Sprite _shardSprite;
        private static Material _flashMaterial;
        /// <summary>
        /// Set after the first shader lookup, so a missing shader, which leaves the material null,
        /// is not searched for again.
        /// </summary>
        private static bool _flashMaterialSearched;

        private Transform _pivot;
        private SpriteRenderer _body;
        private SpriteRenderer _flash;

        /// <summary>
        /// Pivot scale at rest; Update multiplies it by the breathing and punch factors each frame.
        /// </summary>
        private float _baseScale = 1.5f;
        /// <summary>
        /// Kept in 0..1 by SetHealth, where 1 is undamaged; lower values add rotation wobble and a
        /// warmer tint.
        /// </summary>
        private float _health = 1f;

        /// <summary>
        /// Impulses set by Punch and eased back to zero by Update at different rates.
        /// </summary>
        private float _punch;
        private float _shake;
        private float _flashAmount;
        /// <summary>
        /// Random phase in [0, 10), so several cocoons do not breathe and wobble in step.
        /// </summary>
        private float _seed;
        
        public static CocoonVisual Create(string name, Transform parent, Vector3 position, Renderer sortingReference)
        {
            var root = new GameObject(name);
            // With a parent the position is local to it; without one it is taken as a world
            // position.
            if (parent != null)
            {
                root.transform.SetParent(parent, false);
                root.transform.localPosition = position;
            }
            else
            {
                root.transform.position = position;
            }

            var visual = root.AddComponent<CocoonVisual>();
            visual._seed = UnityEngine.Random.value * 10f;

            var pivot = new GameObject("Pivot");
            pivot.transform.SetParent(root.transform, false);
            visual._pivot = pivot.transform;

            visual._body = pivot.AddComponent<SpriteRenderer>();
            visual._body.sprite = GetSprite();

            var flashMaterial = GetFlashMaterial();
            if (flashMaterial != null)
            {
                var flash = new GameObject("Flash");
                flash.transform.SetParent(pivot.transform, false);
                visual._flash = flash.AddComponent<SpriteRenderer>();
                // The overlay shares the body sprite, so it matches its shape, and starts fully
                // transparent until a punch raises its alpha.
                visual._flash.sprite = visual._body.sprite;
                visual._flash.sharedMaterial = flashMaterial;
                visual._flash.color = new Color(1f, 1f, 1f, 0f);
            }

            visual.ApplySorting(sortingReference);
            // Runs one animation step at once, so the cocoon already has its scale and colors
            // before its first rendered frame.
            visual.Update();
            return visual;
        }
        
        private void ApplySorting(Renderer reference)
        {
            int layer = reference != null ? reference.sortingLayerID : 0;
            // Draws one order above the reference renderer, or at order 30 on the default layer
            // without one; the flash goes one higher still, and shards sit two above the body.
            int order = reference != null ? reference.sortingOrder + 1 : 30;
            _body.sortingLayerID = layer;
            _body.sortingOrder = order;

            if (_flash != null)
            {
                _flash.sortingLayerID = layer;
                _flash.sortingOrder = order + 1;
            }
        }
        
        public void SetHealth(float fraction)
        {
            _health = Mathf.Clamp01(fraction);
        }

        public void Punch(float strength, float hitDirection)
        {
            _punch = 1f;
            // Strength is clamped to [0.5, 2], so shake runs from 0.045 to 0.18; at strength 1 it
            // is 0.09 and decays at 0.6 per second, fading in about 0.15 s.
            _shake = 0.09f * Mathf.Clamp(strength, 0.5f, 2f);
            _flashAmount = 1f;
            SpawnShards(5, hitDirection, 1f);
        }

        public void Burst()
        {
            // Fires 14 faster shards centred on 90 degrees, so they spray upward between 20 and
            // 160 degrees.
            SpawnShards(14, 90f, 1.6f);
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            float time = Time.time;
            // At these rates a full punch fades in about 0.17 s and a full flash in about 0.14 s.
            _punch = Mathf.MoveTowards(_punch, 0f, dt * 6f);
            _shake = Mathf.MoveTowards(_shake, 0f, dt * 0.6f);
            _flashAmount = Mathf.MoveTowards(_flashAmount, 0f, dt * 7f);

            // Slow breathing of plus or minus 2.5 percent around the base scale.
            float idle = 1f + Mathf.Sin(time * 2.2f + _seed) * 0.025f;
            // A quarter sine of the remaining punch: at 1 the pivot becomes 1.22 times wider and
            // 0.85 times as tall, so a base of 1.5 turns into about 1.83 by 1.275 before settling
            // back.
            float punch = Mathf.Sin(_punch * Mathf.PI * 0.5f);
            _pivot.localScale = new Vector3(
                _baseScale * idle * (1f + 0.22f * punch),
                _baseScale * idle * (1f - 0.15f * punch), 1f);

            var jitter = _shake > 0f ? UnityEngine.Random.insideUnitCircle * _shake : Vector2.zero;
            // At full health there is no rotation; at zero health the pivot swings up to 5 degrees
            // either way.
            float wobble = (1f - _health) * 5f * Mathf.Sin(time * 9f + _seed);
            _pivot.localPosition = new Vector3(jitter.x, jitter.y, 0f);
            _pivot.localRotation = Quaternion.Euler(0f, 0f, wobble);

            var healthy = new Color(1f, 0.62f, 0.5f);
            // Blends from the warm tint at zero health to white at full health, then moves up to
            // halfway toward pale yellow while the flash lasts.
            var baseColor = Color.Lerp(healthy, Color.white, _health);
            _body.color = Color.Lerp(baseColor, new Color(1f, 1f, 0.9f), _flashAmount * 0.5f);
            if (_flash != null)
            {
                // Overlay alpha peaks at 0.85 right after a punch and falls with the flash.
                _flash.color = new Color(1f, 1f, 1f, _flashAmount * 0.85f);
            }
        }

        private void SpawnShards(int count, float hitDirection, float speedScale)
        {
            var sprite = GetShardSprite();
            // Shards start within a radius of 0.3 around the pivot's world position.
            var origin = _pivot.position;

            for (int i = 0; i < count; i++)
            {
                // Shards are root objects, not children of the cocoon, so they keep flying after
                // the cocoon itself is destroyed.
                var shard = new GameObject("Cocoon Shard");
                shard.transform.position = origin + (Vector3)(UnityEngine.Random.insideUnitCircle * 0.3f);

                var renderer = shard.AddComponent<SpriteRenderer>();
                renderer.sprite = sprite;
                renderer.sortingLayerID = _body.sortingLayerID;
                renderer.sortingOrder = _body.sortingOrder + 2;

                // A random spread of 70 degrees either side of the given direction, in degrees.
                float angle = (hitDirection + UnityEngine.Random.Range(-70f, 70f)) * Mathf.Deg2Rad;
                float speed = UnityEngine.Random.Range(4f, 9f) * speedScale;
                var body = shard.AddComponent<CocoonShard>();
                body.Velocity = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * speed
                              + Vector2.up * 2f;
                body.Spin = UnityEngine.Random.Range(-720f, 720f);

                float size = UnityEngine.Random.Range(0.6f, 1.3f);
                // The 4-pixel sprite at 40 pixels per unit is 0.1 units wide, so shards end up
                // 0.06 to 0.13 units across.
                shard.transform.localScale = Vector3.one * size;
            }
        }

        public static Sprite GetSprite()
        {
            // The fallback is cached as well, so a failed image load is not retried on later
            // calls.
            if (_sprite != null)
            {
                return _sprite;
            }

            try
            {
                var assembly = typeof(CocoonVisual).Assembly;
                // Finds the embedded resource by a case-insensitive name suffix, so its namespace
                // prefix does not matter.
                var name = Array.Find(assembly.GetManifestResourceNames(),
                    n => n.EndsWith("Hornet_death.png", StringComparison.OrdinalIgnoreCase));
                if (name != null)
                {
                    using (var stream = assembly.GetManifestResourceStream(name))
                    {
                        if (stream != null)
                        {
                            var bytes = new byte[stream.Length];
                            int read = 0;
                            // Stream.Read may return fewer bytes than asked, so reading loops
                            // until the buffer is full or the stream ends.
                            while (read < bytes.Length)
                            {
                                int n = stream.Read(bytes, read, bytes.Length - read);
                                if (n <= 0)
                                {
                                    break;
                                }
                                read += n;
                            }
                            // LoadImage replaces this 2 by 2 placeholder size with the decoded
                            // image's size.
                            var texture = new Texture2D(2, 2);
                            if (UnityEngine.ImageConversion.LoadImage(texture, bytes))
                            {
                                _sprite = Sprite.Create(texture,
                                    new Rect(0, 0, texture.width, texture.height),
                                    new Vector2(0.5f, 0.5f), PixelsPerUnit);
                                return _sprite;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions are logged once under a fixed key and fall through to the drawn oval;
                // a decode that returns false falls through without a log.
                Log.WarnOnce("cocoon-sprite", "Could not load the cocoon image: " + e.Message);
            }

            // Fall back to a drawn oval.
            var fallback = new Texture2D(32, 48);
            for (int y = 0; y < 48; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // Normalises each pixel against an ellipse centred at (16, 24) with radii 14
                    // and 22; for example x = 30, y = 24 gives fx = 1, fy = 0, which lies on the
                    // edge and is drawn.
                    float fx = (x - 16f) / 14f;
                    float fy = (y - 24f) / 22f;
                    bool inside = fx * fx + fy * fy <= 1f;
                    fallback.SetPixel(x, y, inside ? new Color(0.92f, 0.95f, 1f, 0.9f) : Color.clear);
                }
            }
            fallback.Apply();
            // At 32 pixels per unit the oval is 1 by 1.5 world units.
            _sprite = Sprite.Create(fallback, new Rect(0, 0, 32, 48), new Vector2(0.5f, 0.5f), 32f);
            return _sprite;
        }

        private static Sprite GetShardSprite()
        {
            if (_shardSprite != null)
            {
                return _shardSprite;
            }

            // A solid near-white 4 by 4 square shared by every shard.
            var texture = new Texture2D(4, 4);
            for (int y = 0; y < 4; y++)
            {
                for (int x = 0; x < 4; x++)
                {
                    texture.SetPixel(x, y, new Color(0.95f, 0.95f, 1f, 1f));
                }
            }
            texture.Apply();
            _shardSprite = Sprite.Create(texture, new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f), 40f);
            return _shardSprite;
        }

        private static Material GetFlashMaterial()
        {
            if (_flashMaterialSearched)
            {
                return _flashMaterial;
            }

            _flashMaterialSearched = true;
            try
            {
                // Looked up by name; if it is missing or throws, the material stays null and
                // Create builds no flash overlay.
                var shader = Shader.Find("GUI/Text Shader");
                if (shader != null)
                {
                    _flashMaterial = new Material(shader);
                }
            }
            catch
            {
                _flashMaterial = null;
            }
            return _flashMaterial;
        }
    }
}
