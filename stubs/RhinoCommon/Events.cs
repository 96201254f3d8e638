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
        internal RhinoReplaceObjectEventArgs(RhinoObject oldObject, RhinoObject newObject) { OldRhinoObject = oldObject; NewRhinoObject = newObject; }
        public RhinoObject OldRhinoObject { get; }
        public RhinoObject NewRhinoObject { get; }
        public Guid ObjectId => NewRhinoObject.Id;
        public RhinoDoc Document => NewRhinoObject.Document;
    }

    public class RhinoModifyObjectAttributesEventArgs : EventArgs
    {
        internal RhinoModifyObjectAttributesEventArgs(RhinoDoc doc, RhinoObject obj, ObjectAttributes oldAttributes) { Document = doc; RhinoObject = obj; OldAttributes = oldAttributes; }
        public RhinoDoc Document { get; }
        public RhinoObject RhinoObject { get; }
        public ObjectAttributes OldAttributes { get; }
    }

    public class RhinoObjectSelectionEventArgs : EventArgs
    {
        internal RhinoObjectSelectionEventArgs(RhinoDoc doc, bool selected, RhinoObject[] objects) { Document = doc; Selected = selected; RhinoObjects = objects; }
        public RhinoDoc Document { get; }
        public bool Selected { get; }
        public RhinoObject[] RhinoObjects { get; }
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
        internal LayerTableEventArgs(RhinoDoc doc, LayerTableEventType type, int index, Layer layer) { Document = doc; EventType = type; LayerIndex = index; NewState = layer; }
        public RhinoDoc Document { get; }
        public LayerTableEventType EventType { get; }
        public int LayerIndex { get; }
        public Layer NewState { get; }
    }
}

namespace Rhino.Commands
{
    public class CommandEventArgs : EventArgs
    {
        internal CommandEventArgs(Command command, RhinoDoc doc, Result result) { CommandEnglishName = command.EnglishName; CommandId = command.Id; Document = doc; CommandResult = result; }
        public string CommandEnglishName { get; }
        public Guid CommandId { get; }
        public RhinoDoc Document { get; }
        public uint DocumentRuntimeSerialNumber => Document?.RuntimeSerialNumber ?? 0;
        public Result CommandResult { get; }
    }

    public class UndoRedoEventArgs : EventArgs
    {
        internal UndoRedoEventArgs(uint serial, bool isUndo, bool isEnd) { DocumentSerialNumber = serial; IsEndUndo = isUndo && isEnd; IsBeginUndo = isUndo && !isEnd; IsEndRedo = !isUndo && isEnd; IsBeginRedo = !isUndo && !isEnd; }
        public uint DocumentSerialNumber { get; }
        public bool IsBeginUndo { get; }
        public bool IsEndUndo { get; }
        public bool IsBeginRedo { get; }
        public bool IsEndRedo { get; }
    }

    public class CustomUndoEventArgs : EventArgs
    {
        internal CustomUndoEventArgs(RhinoDoc doc, string description, object tag) { Document = doc; ActionDescription = description; Tag = tag; }
        public RhinoDoc Document { get; }
        public string ActionDescription { get; }
        public object Tag { get; }
    }
}
