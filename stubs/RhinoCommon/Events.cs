// Stand-in for Rhino (the host program, not rebuilt): the document event arguments the plug-in reads.
using System;
using Rhino.DocObjects.Tables;

namespace Rhino.DocObjects
{
    public class RhinoObjectEventArgs : EventArgs
    {
        internal RhinoObjectEventArgs(RhinoObject obj) { TheObject = obj; }
        public RhinoObject TheObject { get; }
        public Guid ObjectId => TheObject.Id;
    }

    public class RhinoReplaceObjectEventArgs : EventArgs
    {
        internal RhinoReplaceObjectEventArgs(RhinoObject newObject) { NewRhinoObject = newObject; }
        public RhinoObject NewRhinoObject { get; }
        public Guid ObjectId => NewRhinoObject.Id;
        public RhinoDoc Document => NewRhinoObject.Document;
    }

    public class RhinoModifyObjectAttributesEventArgs : EventArgs
    {
        internal RhinoModifyObjectAttributesEventArgs(RhinoDoc doc, RhinoObject obj) { Document = doc; RhinoObject = obj; }
        public RhinoDoc Document { get; }
        public RhinoObject RhinoObject { get; }
    }

    public class RhinoObjectSelectionEventArgs : EventArgs
    {
        internal RhinoObjectSelectionEventArgs(RhinoDoc doc, bool selected) { Document = doc; Selected = selected; }
        public RhinoDoc Document { get; }
        public bool Selected { get; }
    }

    public class RhinoDeselectAllObjectsEventArgs : EventArgs
    {
        internal RhinoDeselectAllObjectsEventArgs(RhinoDoc doc, int count) { Document = doc; ObjectCount = count; }
        public RhinoDoc Document { get; }
        public int ObjectCount { get; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public class LayerTableEventArgs : EventArgs
    {
        internal LayerTableEventArgs(RhinoDoc doc, LayerTableEventType type, int index) { Document = doc; EventType = type; LayerIndex = index; }
        public RhinoDoc Document { get; }
        public LayerTableEventType EventType { get; }
        public int LayerIndex { get; }
    }
}

namespace Rhino.Commands
{
    public class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs(Command command, RhinoDoc doc, Result result) { CommandEnglishName = command.EnglishName; Document = doc; CommandResult = result; }
        public string CommandEnglishName { get; }
        public RhinoDoc Document { get; }
        public uint DocumentRuntimeSerialNumber => Document?.RuntimeSerialNumber ?? 0;
        public Result CommandResult { get; }
    }

    public class UndoRedoEventArgs : EventArgs
    {
        /// <summary>
        /// Only end events can be built here, and IsEndRedo is always the opposite of IsEndUndo.
        /// Rhino also raises begin events, in which both are false.
        /// </summary>
        internal UndoRedoEventArgs(uint serial, bool isUndo) { DocumentSerialNumber = serial; IsEndUndo = isUndo; IsEndRedo = !isUndo; }
        public uint DocumentSerialNumber { get; }
        public bool IsEndUndo { get; }
        public bool IsEndRedo { get; }
    }

    public class CustomUndoEventArgs : EventArgs
    {
        internal CustomUndoEventArgs(RhinoDoc doc, object tag) { Document = doc; Tag = tag; }
        public RhinoDoc Document { get; }
        public object Tag { get; }
    }
}
