/*
 * Tracks hit points between 0 and MaxHealth, raises OnDeath once when they reach zero, and
 * restores them after respawnTime milliseconds, either through Update or by a direct Respawn call.
 */
using System.Diagnostics;
using ELVIRO.Interfaces;

namespace ELVIRO;

public class HealthBase : IAlive
{
    private readonly Stopwatch _respawnTimer;
    private readonly int _respawnTime;
    private bool _deathHandled;

    public int Amount { get; set; } = 100;
    public int MaxHealth { get; set; } = 100;
    public bool Alive => Amount > 0;
    public bool TimeToRespawn => Dead && _respawnTimer.ElapsedMilliseconds >= _respawnTime;

    public event EventHandler OnDeath;
    public event EventHandler OnRespawn;

    public HealthBase(int respawnTime)
    {
        _respawnTime = respawnTime;
        _respawnTimer = new Stopwatch();
    }

    public bool Dead => Amount <= 0;

    public void Respawn()
    {
        Amount = MaxHealth;
        _deathHandled = false;
        _respawnTimer.Reset();
        OnRespawn?.Invoke(this, EventArgs.Empty);
    }
    
    public void Update(int healthAmount)
    {
        if (!Dead)
        {
            // Summing in long keeps Amount plus healthAmount from overflowing int before the
            // clamp; for example, Amount 90 plus 20 with MaxHealth 100 gives 100.
            long updated = (long)Amount + healthAmount;
            if (updated > MaxHealth) updated = MaxHealth;
            else if (updated < 0) updated = 0;
            Amount = (int)updated;
        }

        if (Dead)
        {
            if (!_deathHandled)
                Kill();
            else if (TimeToRespawn)
                Respawn();
        }
    }

    public void Kill()
    {
        Amount = 0;
        // A repeat Kill only zeroes Amount, so the respawn timer is not restarted and OnDeath is
        // not raised again.
        if (_deathHandled) return;
        _deathHandled = true;
        _respawnTimer.Restart();
        OnDeath?.Invoke(this, EventArgs.Empty);
    }
}
