using System;
using System.Collections.Concurrent;

/// <summary>
/// Holds the values the screen listens to. Other threads hand their work to the main thread through
/// Enqueue, and Update runs it.
/// </summary>
public class ModelManager : Singleton<ModelManager>
{
    public class DEVICE_TYPE
    {
        public string name;
        public string desc;
    }

    public ModelData<DEVICE_TYPE> DeviceType = new ModelData<DEVICE_TYPE>();
    public ModelData<VersionInfo> DeviceVersionInfoFirmware = new ModelData<VersionInfo>();
    public ModelData<VersionInfo> DeviceVersionInfoImage = new ModelData<VersionInfo>();
    public ModelData<VersionInfo> DeviceVersionInfoDB = new ModelData<VersionInfo>();
    public ModelData<Root> LocalVersion = new ModelData<Root>();
    public ModelData<VersionInfo> LocalVersionInfoDB = new ModelData<VersionInfo>();
    public ModelData<bool> IsNetwork = new ModelData<bool>();
    public ModelData<ProgressData> ProgressData = new ModelData<ProgressData>();

    private readonly ConcurrentQueue<Action> actions = new ConcurrentQueue<Action>();

    public void Enqueue(Action action)
    {
        actions.Enqueue(action);
    }

    private void Update()
    {
        while (actions.TryDequeue(out Action action))
        {
            action();
        }
    }
}

/// <summary>
/// A value whose Set stores it and calls UpdateAction.
/// </summary>
public class ModelData<T>
{
    public Action<T> UpdateAction;
    private T value;

    public T Get()
    {
        return value;
    }

    public void Set(T value)
    {
        this.value = value;
        UpdateAction?.Invoke(value);
    }
}
