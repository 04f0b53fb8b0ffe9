// Stand-in for the game's run: the player character, its entity, health and stats, movement
// input, the pause panel and the gameplay HUD, and the session that starts and ends a run.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ECM2.Characters
{
    public class PlayerCharacter : MonoBehaviour
    {
        public Entity Entity;

        // Each frame the player walks on the ground plane (x/z) by the input times its speed.
        private void Update()
        {
            if (Entity == null || Entity._health == null || Entity._health.HasBeenKilled) return;
            Vector2 input = InputManager.GetMovementValue();
            float step = Entity._stats.MoveSpeed * Time.deltaTime;
            Entity.transform.position = Entity.transform.position + new Vector3(input.x * step, 0f, input.y * step);
        }
    }
}

public class Entity : MonoBehaviour
{
    public HealthComponent _health;
    public EntityStats _stats = new EntityStats();
}

public class HealthComponent : MonoBehaviour
{
    public float MaxHealth = 100f;
    public float CurrentHealth = 100f;
    public bool HasBeenKilled;

    public void TakeDamage(float amount)
    {
        if (HasBeenKilled) return;
        CurrentHealth = Mathf.Max(0f, CurrentHealth - amount);
        if (CurrentHealth <= 0f) HasBeenKilled = true;
    }
}

public class EntityStats
{
    public float MoveSpeed = 5f;
    public float DamageMultiplier = 1f;
    public float AttackSpeed = 1f;
    public float Armor = 0f;
    public float PickupRange = 1f;
}

public static class InputManager
{
    /// <summary>The stick/WASD value the host last set.</summary>
    public static Vector2 Movement;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector2 GetMovementValue() => Movement;
}

public class PausePanelManager : MonoBehaviour
{
    public bool IsPaused;

    public void SetPauseState(bool paused)
    {
        IsPaused = paused;
        Time.timeScale = paused ? 0f : 1f;
    }
}

public class GameplayUIManager : MonoBehaviour
{
    public PausePanelManager PausePanel;
}
