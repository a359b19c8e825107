/*
 * Moves one shard under a constant downward acceleration of 22 units per second squared, spins it,
 * fades its alpha linearly and destroys it after 0.55 seconds; its creator sets Velocity and Spin
 * right after adding it.
 */
using UnityEngine;
 
namespace EnemySyncRevamped.Client
{
    internal sealed class CocoonShard : MonoBehaviour
    {
        public Vector2 Velocity;
        public float Spin;

        private float _age;
        private SpriteRenderer _renderer;

        private const float Lifetime = 0.55f;

        private void Start()
        {
            _renderer = GetComponent<SpriteRenderer>();
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            _age += dt;
        
            Velocity += Vector2.down * 22f * dt;
            transform.position += (Vector3)(Velocity * dt);
            transform.Rotate(0f, 0f, Spin * dt);
        
            if (_renderer != null)
            {
                var color = _renderer.color;
                // Alpha falls linearly, so at age 0.275 s it is 0.5.
                color.a = Mathf.Clamp01(1f - _age / Lifetime);
                _renderer.color = color;
            }

            if (_age >= Lifetime)
            {
                Destroy(gameObject);
            }
        }
    }
}
