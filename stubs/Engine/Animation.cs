// Stand-in for UnityEngine's Animator and Animation components: no clips play here; the Animator keeps the
// parameters it is given (triggers and bools).
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private readonly Dictionary<string, object> m_Params = new Dictionary<string, object>();

        public void SetTrigger(string name) => m_Params[name] = true;
        public void ResetTrigger(string name) => m_Params[name] = false;
        public void SetBool(string name, bool value) => m_Params[name] = value;
    }

    public class Animation : Behaviour
    {
    }
}
