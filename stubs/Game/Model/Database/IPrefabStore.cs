// Stand-in for the game's prefab store: where a car's prefab is looked up (the art is absent).
namespace Model.Database
{
    public interface IPrefabStore
    {
    }
}
