// Stand-in for Unity's Post Processing Stack v1: the profile and the models the plugin reads and
// switches. Nothing is drawn.
namespace UnityEngine.PostProcessing
{
    public sealed class PostProcessingBehaviour : MonoBehaviour
    {
        public PostProcessingProfile profile;
    }

    public sealed class PostProcessingProfile : ScriptableObject
    {
        public AntialiasingModel antialiasing = new AntialiasingModel();
        public MotionBlurModel motionBlur = new MotionBlurModel();
    }

    public abstract class PostProcessingModel
    {
        public bool enabled { get; set; }
    }

    public sealed class MotionBlurModel : PostProcessingModel
    {
    }

    public sealed class AntialiasingModel : PostProcessingModel
    {
        public enum Method
        {
            Fxaa,
            Taa,
        }

        public struct Settings
        {
            public Method method;
        }

        public Settings settings { get; set; }
    }
}
