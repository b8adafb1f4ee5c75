using UnityEngine;

/// <summary>
/// Gives the live component of type T, or a new GameObject named after T that holds one.
/// </summary>
public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
{
    public static T Instance
    {
        get
        {
            T instance = FindObjectOfType<T>();
            if (instance == null)
            {
                instance = new GameObject(typeof(T).Name).AddComponent<T>();
            }
            return instance;
        }
    }

    protected virtual void OnApplicationQuit()
    {
    }
}
