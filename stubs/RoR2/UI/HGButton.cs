// Stand-in for RoR2.UI's HGButton (the game's menu button).
namespace RoR2.UI
{
    public class HGButton : UnityEngine.UI.Button { }
}
