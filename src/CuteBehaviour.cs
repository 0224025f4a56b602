/*
 * An empty MonoBehaviour; its pointer constructor lets Il2Cpp interop wrap native instances.
 */
using UnityEngine;

namespace Netstat;

public class CuteBehaviour : MonoBehaviour
{
    public CuteBehaviour(nint ptr) : base(ptr) { }
}
