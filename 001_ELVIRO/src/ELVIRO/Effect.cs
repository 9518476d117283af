namespace ELVIRO;

// The base of a short-lived visual effect: a world position, an age counted in ticks up to
// its life, and an optional fade over the last FadeOutTicks ticks.
public abstract class Effect
{
    public float X;
    public float Y;
    public int Age;
    public int Life;
    public int FadeOutTicks;

    protected Effect(float x, float y, int life)
    {
        if (life < 1)
            throw new ArgumentOutOfRangeException(nameof(life), "An effect must last at least one tick.");
        X = x;
        Y = y;
        Life = life;
    }

    public bool Finished => Age >= Life;

    // Ends the effect at once.
    public void Kill() => Age = Life;

    // Ages the effect by one tick, then lets it move.
    public void Update()
    {
        Age++;
        OnUpdate();
    }

    protected abstract void OnUpdate();

    public abstract void Draw(int scrollX, int scrollY);

    // 255 until the final FadeOutTicks ticks, then falling linearly to 0.
    protected byte FadeAlpha
    {
        get
        {
            if (FadeOutTicks <= 0)
                return 255;
            int remaining = Life - Age;
            if (remaining >= FadeOutTicks)
                return 255;
            if (remaining <= 0)
                return 0;
            return (byte)(255 * remaining / FadeOutTicks);
        }
    }
}
