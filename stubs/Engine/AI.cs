// Stand-in for UnityEngine.AI: the navigation agent component, plain (there is no navigation mesh here).
namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
    }
}
