/*
 * Runs queued camera commands on a background thread and animates the camera from its current view
 * to the combined target. AddAnimation appends a command under a lock on the queue, raises an
 * interrupt flag and starts the worker if none is running. The worker drains the queue in batches,
 * folds each batch's commands in order onto a running target view, and then steps the camera
 * toward that target every 10 ms through the interactor. A command that arrives mid-animation
 * stops the current interpolation, so the next batch starts from wherever the camera stopped.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using MeldeRix.Util;

namespace MeldeRix.Graphics.CameraAnimation
{
    public class CameraAnimator
    {
        private const int DefaultAnimationLength = AnimationLength.Normal;

        /// <summary>
        /// Pending commands, shared between callers and the worker thread; every read or write of
        /// the list happens inside a lock on it.
        /// </summary>
        private readonly List<DecoratedCameraAnimatorCommand> cameraAnimations = new List<DecoratedCameraAnimatorCommand>();

        private readonly ICameraAnimatorInteractor cameraInteractor;

        private bool isThreadRunning;

        private Thread animationThread;

        /// <summary>
        /// Set by AddAnimation and cleared when the worker takes a batch; the interpolation loop
        /// polls it to stop early.
        /// </summary>
        private bool interruptAnimation;

        internal CameraAnimator(ICameraAnimatorInteractor inter)
        {
            cameraInteractor = inter;
            duringAnimation = false;
        }

        public bool duringAnimation { get; private set; }

        public void AddAnimation(ICameraAnimatorCommand animation, bool animate)
        {
            AddAnimation(animation, animate ? DefaultAnimationLength : AnimationLength.Immediate);
        }

        public void AddAnimation(ICameraAnimatorCommand animatorCommand, int animationLength)
        {
            lock (cameraAnimations)
            {
                interruptAnimation = true;
                cameraAnimations.Add(new DecoratedCameraAnimatorCommand { Command = animatorCommand, AnimationLength = animationLength });
            }
            // The flag is set before the thread starts, so a repeated call while the worker is
            // alive does not start a second one; the worker clears it when the queue is empty.
            if (!isThreadRunning)
            {
                isThreadRunning = true;
                animationThread = new Thread(RunAnimations);
                animationThread.Start();
            }
        }

        private void RunAnimations()
        {
            try
            {
                // Captured once per worker run: later batches build on the previous target rather
                // than on the camera's actual view, and the bounding box is not refreshed until a
                // new worker starts.
                CameraView currentCameraView = GetCameraView();
                BoundingBoxf boundingBox = GetBoundingBox();

                while (true)
                {
                    List<DecoratedCameraAnimatorCommand> cameraCommands;
                    lock (cameraAnimations)
                    {
                        if (cameraAnimations.Count == 0)
                        {
                            isThreadRunning = false;
                            break;
                        }
                        interruptAnimation = false;
                        cameraCommands = new List<DecoratedCameraAnimatorCommand>(cameraAnimations);
                        cameraAnimations.Clear();
                    }


                    int animationToken = 0;
                    foreach (var cameraAnimation in cameraCommands)
                    {
                        currentCameraView = cameraAnimation.Command.UpdateView(boundingBox, currentCameraView);
                        // The batch runs for the longest requested length, e.g. lengths 0 and 300
                        // give 300 ms.
                        animationToken = System.Math.Max(cameraAnimation.AnimationLength, animationToken);
                    }

                    // Interpolation starts from the view the camera actually shows now, which
                    // after an interrupt is the partly animated one.
                    CameraView originalCameraView = GetCameraView();
                    List<CameraView> cameraViews = new List<CameraView> { currentCameraView, };
                    foreach (CameraView cameraAnimation in cameraViews)
                    {
                        float animationLength = (float)animationToken / cameraViews.Count;

                        float localTime = 0;
                        Stopwatch stopwatch = Stopwatch.StartNew();

                        while (true)
                        {
                            duringAnimation = true;
                            if (interruptAnimation)
                            {
                                duringAnimation = false;
                                break;
                            }

                            Thread.Sleep(10); //To prevent spinlocking
                            localTime = stopwatch.ElapsedMilliseconds;

                            // Once the time has passed, the exact target is set so the camera does
                            // not stop short of it; a length of zero or less ends here after the
                            // first sleep.
                            if (localTime >= animationLength)
                            {
                                duringAnimation = false;
                                cameraInteractor.SetCameraView(cameraAnimation);
                                break;
                            }
                            // The fraction is elapsed over total time, e.g. 150 ms into a 300 ms
                            // animation interpolates halfway.
                            cameraInteractor.SetCameraView((originalCameraView).Interpolate(cameraAnimation, localTime / animationLength));
                        }
                    }
                }
            }
            catch (System.Exception)
            {
            }
            finally
            {
                // Any exception ends the worker; clearing the flag lets the next AddAnimation
                // start a new one.
                isThreadRunning = false;
            }
        }

        private CameraView GetCameraView()
        {
            return cameraInteractor.GetCameraView();
        }

        internal BoundingBoxf GetBoundingBox()
        {
            return cameraInteractor.GetBoundingBox();
        }

        private class DecoratedCameraAnimatorCommand
        {
            internal int AnimationLength { get; set; }
            internal ICameraAnimatorCommand Command { get; set; }
        }
    }
}
