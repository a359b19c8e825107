/*
 * Per-call state kept around PlayMaker FSM handling, including the earlier entering Fsm.
 */
using System.Collections.Generic;
using HutongGames.PlayMaker;
using UnityEngine;
namespace EnemySyncRevamped.Patches;
internal struct FsmScope
{
    public bool Random;
    public bool Entering;
    public Fsm? PreviousEntering;
    public List<(FsmOwnerDefault Owner, FsmGameObject Gift)>? Hero;
}
