using System;
using System.Collections.Generic;
using UnityEngine;

public abstract partial class LevelControlBase : MonoBehaviour
{
	// ---- the nested types and members that the other pieces use ----

	// ---- TimedCacheState: verification of the saved profile ----
}
