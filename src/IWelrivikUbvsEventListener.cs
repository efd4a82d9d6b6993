/*
 * Listener that receives lifecycle notices for open, end of processing, close and dump finished.
 * It also handles logging, saving toolpath and tool geometry, help calls, named category events,
 * screenshot printing, stored sample data and view exchange.
 */
using System.Collections;
using System.Collections.Generic;
using System.Windows.Media.Media3D;

namespace MeldeRix {
    public interface IWelrivikUbvsEventListener {
        void FireOnOpen ();
        void FireOnEndOfProcessing ();
        void FireOnClose ();
        void FireOnDumpFinished ();
        void LogInfo (string msgError);
        void SaveToolpath (ICollection<Geometry3dView> lineSegments);
        void CallHelp ();
        void SaveTool (ICollection<Geometry3dView> lineSegments, Meshf toolMesh);
        void SignalEvent (string categoryName, string eventName);
        void PrintScreenshot (PrintPreviewInfo previewInfo, IPrintHandler printHandler);
        /// <summary>
        /// View exchange takes two forms: this method receives an ISyncViewHandler, while
        /// UpdateViewToWelrivik and UpdateLastViewUsed take a center, eye vector, up direction and
        /// virtual screen width.
        /// </summary>
        void SetUpdateViewFromWelrivikCallback (ISyncViewHandler syncViewHandler);
        void UpdateViewToWelrivik (Vectorf centerScene, Vectorf eyeVector, Vectorf upDirection, float virtualScreenWidth);
        void UpdateLastViewUsed (Vectorf centerScene, Vectorf eyeVector, Vectorf upDirection, float virtualScreenWidth);
        void UpdateCodeExpertIOFInputView ();
        string GetWelrivikUserDirectory ();
        /// <summary>
        /// Takes a sample file path together with a collision tolerance.
        /// </summary>
        void SetUBVSStoredData (string sampleFileNamePath, float collisionTol);
    }
}
