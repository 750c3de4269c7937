// Stand-in for the ad SDK's Singleton<T> base class: one instance a type, made on first use.

/// <summary>Base of the SDK's managers: <c>T.Instance</c> is the one instance of <typeparamref name="T"/>.</summary>
public abstract class Singleton<T> where T : Singleton<T>, new()
{
    private static T instance;

    /// <summary>The one instance, made on first use.</summary>
    public static T Instance => instance ?? (instance = new T());
}
