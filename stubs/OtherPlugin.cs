// Stand-in for another BepInEx plug-in, com.othermodder.moregolfers, which More Players Plus
// declares incompatible: an empty plug-in that the start and the tests can load first.
using BepInEx;

[BepInPlugin("com.othermodder.moregolfers", "More Golfers", "1.0.0")]
public class MoreGolfersPlugin : BaseUnityPlugin
{
}
