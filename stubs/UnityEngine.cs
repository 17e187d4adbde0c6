// Stand-in for Unity's MonoBehaviour, the base of a BepInEx plug-in. No engine runs here: the host
// creates the component and calls its Awake and OnDestroy messages itself.
namespace UnityEngine
{
    public class MonoBehaviour
    {
    }
}
