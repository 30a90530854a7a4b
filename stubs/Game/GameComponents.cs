/*
 * Stand-in for the game's own assembly (Assembly-CSharp): the components that the plug-in finds
 * by name. The singletons set their static instance in Awake and clear it in OnDestroy; the
 * host sets grabbed and extractionPointActive.
 */
using UnityEngine;

public sealed class PhysGrabber : MonoBehaviour
{
    public static PhysGrabber instance;
    public bool grabbed;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

public sealed class RoundDirector : MonoBehaviour
{
    public static RoundDirector instance;
    public bool extractionPointActive;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

public sealed class LoadingUI : MonoBehaviour
{
    public static LoadingUI instance;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

public sealed class Enemy : MonoBehaviour { }
public sealed class PlayerAvatar : MonoBehaviour { }
public sealed class PhysGrabObject : MonoBehaviour { }
public sealed class ItemAttributes : MonoBehaviour { }

namespace Photon.Pun
{
    public sealed class PhotonView : MonoBehaviour { }
}
