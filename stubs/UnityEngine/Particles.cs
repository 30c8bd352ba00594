// Stand-in for Unity's ParticleSystem and its renderer, not the real UnityEngine: the modules hold the settings written through them; no particle is simulated.
namespace UnityEngine
{
    public enum ParticleSystemSimulationSpace
    {
        Local,
        World
    }

    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear,
        StopEmitting
    }

    public enum ParticleSystemShapeType
    {
        Sphere = 0,
        Box = 5
    }

    public enum ParticleSystemRenderMode
    {
        Billboard,
        Stretch,
        HorizontalBillboard
    }

    public enum ParticleSystemRenderSpace
    {
        View,
        World,
        Local
    }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant)
            {
                // Both bounds take the constant in this stub; Unity's constant constructor stores
                // it in constantMax and leaves constantMin at 0.
                constantMin = constantMax = constant;
            }

            public MinMaxCurve(float min, float max)
            {
                constantMin = min;
                constantMax = max;
            }

            public float constantMin { get; set; }

            public float constantMax { get; set; }

            public static implicit operator MinMaxCurve(float constant)
            {
                return new MinMaxCurve(constant);
            }
        }

        public struct MinMaxGradient
        {
            public MinMaxGradient(Color color)
            {
                this.color = color;
            }

            public Color color { get; set; }

            public static implicit operator MinMaxGradient(Color color)
            {
                return new MinMaxGradient(color);
            }
        }

        // Unity's modules are views onto their system: writing through a copy changes the system.
        public struct MainModule
        {
            private readonly ParticleSystem _ps;

            internal MainModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            public ParticleSystemSimulationSpace simulationSpace { get => _ps._simulationSpace; set => _ps._simulationSpace = value; }

            public MinMaxCurve startSpeed { get => _ps._startSpeed; set => _ps._startSpeed = value; }

            public MinMaxCurve startSize { get => _ps._startSize; set => _ps._startSize = value; }

            public MinMaxGradient startColor { get => _ps._startColor; set => _ps._startColor = value; }

            public MinMaxCurve gravityModifier { get => _ps._gravityModifier; set => _ps._gravityModifier = value; }

            public int maxParticles { get => _ps._maxParticles; set => _ps._maxParticles = value; }

            public MinMaxCurve startLifetime { get => _ps._startLifetime; set => _ps._startLifetime = value; }

            public bool startRotation3D { get => _ps._startRotation3D; set => _ps._startRotation3D = value; }

            public MinMaxCurve startRotationX { get => _ps._startRotationX; set => _ps._startRotationX = value; }

            public MinMaxCurve startRotationY { get => _ps._startRotationY; set => _ps._startRotationY = value; }

            public MinMaxCurve startRotationZ { get => _ps._startRotationZ; set => _ps._startRotationZ = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _ps;

            internal EmissionModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            public MinMaxCurve rateOverTime { get => _ps._rateOverTime; set => _ps._rateOverTime = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _ps;

            internal ShapeModule(ParticleSystem ps)
            {
                _ps = ps;
            }

            public ParticleSystemShapeType shapeType { get => _ps._shapeType; set => _ps._shapeType = value; }

            public Vector3 rotation { get => _ps._shapeRotation; set => _ps._shapeRotation = value; }

            public Vector3 scale { get => _ps._shapeScale; set => _ps._shapeScale = value; }
        }

        private ParticleSystemSimulationSpace _simulationSpace;
        private MinMaxCurve _startSpeed = 5f, _startSize = 1f, _gravityModifier = 0f, _startLifetime = 5f, _rateOverTime = 10f;
        private MinMaxCurve _startRotationX, _startRotationY, _startRotationZ;
        private MinMaxGradient _startColor = new Color(1f, 1f, 1f, 1f);
        private int _maxParticles = 1000;
        private bool _startRotation3D;
        private ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Sphere;
        private Vector3 _shapeRotation = Vector3.zero, _shapeScale = Vector3.one;
        private bool _playing = true;

        public MainModule main => new MainModule(this);

        public EmissionModule emission => new EmissionModule(this);

        public ShapeModule shape => new ShapeModule(this);

        public void Play(bool withChildren = true)
        {
            foreach (ParticleSystem ps in Affected(withChildren))
            {
                ps._playing = true;
            }
        }

        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            // stopBehavior is ignored here: no particles are kept, so StopEmittingAndClear has
            // nothing to remove, whereas in Unity it also clears the live particles.
            foreach (ParticleSystem ps in Affected(withChildren))
            {
                ps._playing = false;
            }
        }

        // No live particles are kept, so there is nothing to clear.
        public void Clear(bool withChildren = true)
        {
        }

        private ParticleSystem[] Affected(bool withChildren)
        {
            return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }

        public float velocityScale { get; set; }

        public float lengthScale { get; set; } = 2f;

        public ParticleSystemRenderSpace alignment { get; set; }
    }
}
