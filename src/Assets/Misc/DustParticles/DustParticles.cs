/*
 * Velocity fixes the particles' start speed by setting the minimum and maximum equal; the getter
 * truncates the maximum to an int.
 */
using Godot;

public partial class DustParticles : CpuParticles2D
{
    public int Velocity
    {
        get => (int)InitialVelocityMax;
        set
        {
            InitialVelocityMin = value;
            InitialVelocityMax = value;
        }
    }
}
