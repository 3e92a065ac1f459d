using UnityEngine;

namespace Patterns
{
    public class SingletonMB<T> : MonoBehaviour where T : SingletonMB<T>
    {
        public static T Instance { get; private set; }

        protected virtual void Awake()
        {
            Instance = (T)this;
        }
    }
}
