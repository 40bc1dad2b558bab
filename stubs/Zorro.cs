// Stands in for the game's singleton asset, whose instance the host sets.
namespace Zorro.Core;

public class SingletonAsset<T>
{
    public static T Instance { get; set; }
}
