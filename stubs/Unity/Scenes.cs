// Stand-in for the engine's scene management: src only imports the namespace; there is one scene and no loading.
namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}
