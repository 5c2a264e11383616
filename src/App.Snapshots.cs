using Newtonsoft.Json.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using UnityEngine.Video;

namespace Jaltador
{
    public sealed partial class App : MonoBehaviour
    {
        private sealed partial class bd
        {
            internal void kf()
            {
                kd.jy.Modal("تأیید تغییر نام",true);
                kd.jy.Label(kd.jy.overlay,
                    "نام شما به «"+name+"» تغییر می\u200Cکند. هزینه: ۱۰ سکه",
                    70f,370f,860f,220f,38,
                    kd.jy.ink,TextAnchor.MiddleCenter);
                kd.jy.Button(kd.jy.overlay,"تأیید و پرداخت",
                    70f,850f,860f,110f,
                    kg,
                    true,true);
            }

            internal bc kd;
            internal string name;

            internal void kg()
            {
                kd.jy.Send("/api/profile/name",new JObject
                {
                    ["name"]=name
                }, kd.ka);
            }

        }

        /// <summary>
        /// Plays queued snapshots one at a time, oldest first; each is applied only after its
        /// animations finish, so the board never jumps ahead of what the player sees.
        /// </summary>
        private IEnumerator PresentSnapshots()
        {
            presenting=true;
            try
            {
                while(snapshots.Count>0)
                {
                    JObject snapshot=snapshots[0];
                    // Removed before any yield so a snapshot added while animating is picked up by
                    // this same loop rather than lost or replayed.
                    snapshots.RemoveAt(0);
                    JObject next=
                        snapshot["room"] as JObject;

                    // Movement and loss animations run only when the new room is the same room as
                    // the current one; otherwise the snapshot is applied directly.
                    if(
                        room!=null&&
                        next!=null&&
                        S(room,"id")==S(next,"id"))
                    {
                        ao scope=new ao();
                        // A changed roll sequence means a new roll happened, so tokens are
                        // animated; the snapshot's board is used when present, else the current
                        // one.
                        if(
                            boardView&&
                            I(next,"rollSequence")!=
                            I(room,"rollSequence"))
                        {
                            CloseModal();
                            boardView.PresentMovement(
                                next,
                                snapshot["board"] as JArray??board);

                            while(
                                boardView&&
                                boardView.IsAnimating)
                            {
                                yield return null;
                            }
                        }

                        scope.previous=
                            room["players"] as JArray;
                        JArray players=
                            next["players"] as JArray;

                        if(
                            scope.previous!=null&&
                            players!=null)
                        {
                            foreach(JToken loser in players.Where(scope.jc))
                            {
                                aq lossScope=new aq();
                                lossScope.loser=loser;

                                // Cards are named by the player's position in the previous list,
                                // so the index must come from the old players, not the new.
                                int index=
                                    scope.previous.ToList().FindIndex(lossScope.je);

                                RectTransform card=
                                    page.Find(
                                    "Player card "+index) as
                                    RectTransform;

                                if(card)
                                {
                                    // Kind 1 is a loss with no creditor, kind 2 a loss to a
                                    // creditor.
                                    int kind=
                                        S(lossScope.loser,"creditorId")==""?1:2;
                                    yield return LossAnimation(card,kind);
                                }

                                if(S(lossScope.loser,"creditorId")!="")
                                {
                                    yield return TransferAssets(
                                        lossScope.loser,
                                        scope.previous);
                                }
                            }
                        }
                    }

                    if(boardView)
                    {
                        // Committed before applying the snapshot so the view's pending
                        // presentation matches the state about to be set.
                        boardView.CommitPresentation();
                    }

                    ApplyCore(snapshot);
                    yield return null;
                }
            }
            finally
            {
                // Cleared in finally so the flag drops even if the coroutine is stopped or a step
                // throws.
                presenting=false;
            }
        }

        private sealed class bc
        {
            internal App jy;
            internal System.Action<JObject> ka;
        }

        private sealed class ao
        {
            internal JArray previous;

            internal bool jc(JToken player)
            {
                return B(player,"out")&&
                    !previous.Any(p=>
                        S(p,"id")==S(player,"id")&&
                        B(p,"out"));
            }
        }

        private sealed class aq
        {
            internal JToken loser;

            internal bool je(JToken player)
            {
                return S(player,"id")==S(loser,"id");
            }
        }
    }
}
