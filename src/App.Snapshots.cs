/*
 * Plays queued room snapshots one at a time, animating dice movement and player losses before each
 * snapshot is applied, and holds small helper classes for a paid name change. PresentSnapshots
 * drains the snapshots list from the front. For a snapshot of the same room, it runs board
 * movement when the roll changed. It then plays a loss animation and any asset transfer for each
 * newly eliminated player. It commits the board presentation and calls ApplyCore, with presenting
 * set while this runs. NameChoice.Confirm opens a modal whose button calls Pay, which sends the
 * chosen name and hands the reply to the request's done callback.
 */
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
        private sealed class NameChoice
        {
            /// <summary>
            /// request and name must be set before this runs; the modal, label and button all go on
            /// the app's overlay.
            /// </summary>
            internal void Confirm()
            {
                request.app.Modal("تأیید تغییر نام",true);
                request.app.Label(request.app.overlay,
                    "نام شما به «"+name+"» تغییر می\u200Cکند. هزینه: ۱۰ سکه",
                    70f,370f,860f,220f,38,
                    request.app.ink,TextAnchor.MiddleCenter);
                request.app.Button(request.app.overlay,"تأیید و پرداخت",
                    70f,850f,860f,110f,
                    Pay,
                    true,true);
            }

            internal NameRequest request;
            internal string name;

            internal void Pay()
            {
                // The reply goes straight to request.done, so the caller decides what happens
                // after payment.
                request.app.Send("/api/profile/name",new JObject
                {
                    ["name"]=name
                }, request.done);
            }

        }

        private IEnumerator PresentSnapshots()
        {
            presenting=true;
            try
            {
                // Taking index 0 keeps arrival order, and snapshots added during a yield are
                // handled by this same loop.
                while(snapshots.Count>0)
                {
                    JObject snapshot=snapshots[0];
                    snapshots.RemoveAt(0);
                    JObject next=
                        snapshot["room"] as JObject;

                    // Animations only run when the current and incoming room share an id; a first
                    // snapshot or a room switch goes straight to ApplyCore.
                    if(
                        room!=null&&
                        next!=null&&
                        S(room,"id")==S(next,"id"))
                    {
                        LossCheck scope=new LossCheck();
                        // A changed rollSequence marks a new roll: 4 then 5 animates movement, 5
                        // then 5 skips it.
                        if(
                            boardView&&
                            I(next,"rollSequence")!=
                            I(room,"rollSequence"))
                        {
                            CloseModal();
                            boardView.PresentMovement(
                                next,
                                snapshot["board"] as JArray??board);

                            // Waits frame by frame, and also stops waiting if boardView is
                            // destroyed.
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
                            foreach(JToken loser in players.Where(scope.IsNewlyOut))
                            {
                                LoserMatch lossScope=new LoserMatch();
                                lossScope.loser=loser;

                                // The card name uses the loser's position in the previous players
                                // list, so cards follow that order.
                                int index=
                                    scope.previous.ToList().FindIndex(lossScope.IsLoser);

                                RectTransform card=
                                    page.Find(
                                    "Player card "+index) as
                                    RectTransform;

                                if(card)
                                {
                                    // Kind 1 is a loss with no creditor and kind 2 a loss to a
                                    // creditor.
                                    int kind=
                                        S(lossScope.loser,"creditorId")==""?1:2;
                                    yield return LossAnimation(card,kind);
                                }

                                // The transfer runs even when no card was found.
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
                        boardView.CommitPresentation();
                    }

                    // Applying after the animations keeps the old state on screen until they
                    // finish; the yield leaves a frame between snapshots.
                    ApplyCore(snapshot);
                    yield return null;
                }
            }
            finally
            {
                presenting=false;
            }
        }

        private sealed class NameRequest
        {
            internal App app;
            internal System.Action<JObject> done;
        }

        private sealed class LossCheck
        {
            internal JArray previous;

            /// <summary>
            /// Counts a player only if they are out now and their previous entry with the same id
            /// was not out.
            /// </summary>
            internal bool IsNewlyOut(JToken player)
            {
                return B(player,"out")&&
                    !previous.Any(p=>
                        S(p,"id")==S(player,"id")&&
                        B(p,"out"));
            }
        }

        private sealed class LoserMatch
        {
            internal JToken loser;

            /// <summary>
            /// Matches by id alone.
            /// </summary>
            internal bool IsLoser(JToken player)
            {
                return S(player,"id")==S(loser,"id");
            }
        }
    }
}
