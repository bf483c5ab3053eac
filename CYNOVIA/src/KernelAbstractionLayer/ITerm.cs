using System;
using System.Runtime.InteropServices;

namespace CYNOVIA.KernelAbstractionLayer
{
    /// <summary>
    /// A term (a call or a headset) as the media control client sees it; contexts are given by their ids.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("1CAA7E0F-9F49-486C-943D-FBB75720D5E7")]
    public interface ITerm
    {
        int GetID();

        void AddToContext(int contextId, TermDirection direction);

        void RemoveFromContext(int contextId);

        void MoveToContext(int contextId, TermDirection direction);

        /// <summary>
        /// type is a <see cref="TermParamType"/> name.
        /// </summary>
        void GetParam(string type, out string value);

        void SetParam(string type, string value);

        /// <summary>
        /// cause is a release cause of the PSTN (Q.850).
        /// </summary>
        void Release(int cause);

        /// <summary>
        /// The context at offset in the contexts of the term; isLast tells that no context follows.
        /// </summary>
        void GetContext(out IContext context, out bool isLast, int offset);
    }
}
