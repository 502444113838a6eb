/*
 * Stand-in for System.Windows.Automation (UIAutomationClient and UIAutomationTypes), which Mono
 * lacks. It is an empty automation tree: the root element has no children, no window has an
 * element (FromHandle answers null), handlers are accepted and never raised, and searches find
 * nothing. The program's callers already fall back to window text when automation finds nothing.
 * Only the members the program calls are here.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace System.Windows.Automation
{
    public enum TreeScope
    {
        Element = 1,
        Children = 2,
        Descendants = 4,
        Subtree = 7,
        Parent = 8,
        Ancestors = 16,
    }

    public enum StructureChangeType
    {
        ChildAdded,
        ChildRemoved,
        ChildrenInvalidated,
        ChildrenBulkAdded,
        ChildrenBulkRemoved,
        ChildrenReordered,
    }

    /// <summary>Common base of the identifiers: an id and a programmatic name.</summary>
    public class AutomationIdentifier
    {
        internal AutomationIdentifier(int id, string programmaticName)
        {
            Id = id;
            ProgrammaticName = programmaticName;
        }

        public int Id { get; }

        public string ProgrammaticName { get; }
    }

    public sealed class AutomationProperty : AutomationIdentifier
    {
        internal AutomationProperty(int id, string programmaticName) : base(id, programmaticName)
        {
        }
    }

    public sealed class AutomationPattern : AutomationIdentifier
    {
        internal AutomationPattern(int id, string programmaticName) : base(id, programmaticName)
        {
        }
    }

    public sealed class AutomationEvent : AutomationIdentifier
    {
        private static readonly Dictionary<int, AutomationEvent> Known = new();

        internal AutomationEvent(int id, string programmaticName) : base(id, programmaticName)
        {
            lock (Known)
            {
                Known[id] = this;
            }
        }

        /// <summary>Returns an event this assembly defines, or null for an id it does not know.</summary>
        public static AutomationEvent? LookupById(int id)
        {
            lock (Known)
            {
                return Known.TryGetValue(id, out var value) ? value : null;
            }
        }
    }

    public sealed class ControlType : AutomationIdentifier
    {
        public static readonly ControlType Button = new(50000, "ControlType.Button");

        private ControlType(int id, string programmaticName) : base(id, programmaticName)
        {
        }
    }

    public static class AutomationElementIdentifiers
    {
        public static readonly AutomationEvent LiveRegionChangedEvent = new(20024, "AutomationElementIdentifiers.LiveRegionChangedEvent");
        public static readonly AutomationEvent NotificationEvent = new(20035, "AutomationElementIdentifiers.NotificationEvent");
    }

    public class Condition
    {
        public static readonly Condition TrueCondition = new();
    }

    public sealed class PropertyCondition : Condition
    {
        public PropertyCondition(AutomationProperty property, object value)
        {
            Property = property;
            Value = value;
        }

        public AutomationProperty Property { get; }

        public object Value { get; }
    }

    public sealed class AutomationElementCollection : IEnumerable
    {
        private readonly AutomationElement[] _items;

        internal AutomationElementCollection(AutomationElement[] items) => _items = items;

        public int Count => _items.Length;

        public AutomationElement this[int index] => _items[index];

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    /// <summary>An element of the empty tree; only the root exists.</summary>
    public sealed class AutomationElement
    {
        public static readonly AutomationProperty NameProperty = new(30005, "AutomationElementIdentifiers.NameProperty");
        public static readonly AutomationProperty HelpTextProperty = new(30013, "AutomationElementIdentifiers.HelpTextProperty");
        public static readonly AutomationProperty ItemStatusProperty = new(30026, "AutomationElementIdentifiers.ItemStatusProperty");
        public static readonly AutomationProperty ControlTypeProperty = new(30003, "AutomationElementIdentifiers.ControlTypeProperty");

        private AutomationElement(AutomationElementInformation current) => Current = current;

        public static AutomationElement RootElement { get; } = new(new AutomationElementInformation("Desktop", "#32769", 0));

        public AutomationElementInformation Current { get; }

        /// <summary>No window is exposed to automation here.</summary>
        public static AutomationElement? FromHandle(IntPtr hwnd) => null;

        /// <summary>
        /// This stub always returns an empty collection whatever the scope and condition, unlike
        /// the real UI Automation, which searches the tree; a search over the root's children there
        /// would list the top-level windows.
        /// </summary>
        public AutomationElementCollection FindAll(TreeScope scope, Condition condition) =>
            new(Array.Empty<AutomationElement>());

        /// <summary>
        /// This stub always answers false with a null pattern, unlike the real UI Automation, which
        /// returns true and the pattern object when the element supports that pattern.
        /// </summary>
        public bool TryGetCurrentPattern(AutomationPattern pattern, out object? patternObject)
        {
            patternObject = null;
            return false;
        }
    }

    public readonly struct AutomationElementInformation
    {
        internal AutomationElementInformation(string name, string className, int processId)
        {
            Name = name;
            ClassName = className;
            ProcessId = processId;
        }

        public string Name { get; }

        public string ClassName { get; }

        public int ProcessId { get; }
    }

    public sealed class InvokePattern
    {
        public static readonly AutomationPattern Pattern = new(10000, "InvokePatternIdentifiers.Pattern");

        private InvokePattern()
        {
        }

        /// <summary>
        /// This stub's Invoke does nothing, unlike the real InvokePattern.Invoke, which activates
        /// the control, for example clicking a button.
        /// </summary>
        public void Invoke()
        {
        }
    }

    public class AutomationEventArgs : EventArgs
    {
        public AutomationEventArgs(AutomationEvent eventId) => EventId = eventId;

        public AutomationEvent EventId { get; }
    }

    public sealed class AutomationPropertyChangedEventArgs : AutomationEventArgs
    {
        public AutomationPropertyChangedEventArgs(AutomationProperty property, object? oldValue, object? newValue)
            : base(new AutomationEvent(20004, "AutomationElementIdentifiers.AutomationPropertyChangedEvent"))
        {
            Property = property;
            OldValue = oldValue;
            NewValue = newValue;
        }

        public AutomationProperty Property { get; }

        public object? OldValue { get; }

        public object? NewValue { get; }
    }

    public sealed class StructureChangedEventArgs : AutomationEventArgs
    {
        public StructureChangedEventArgs(StructureChangeType structureChangeType, int[] runtimeId)
            : base(new AutomationEvent(20002, "AutomationElementIdentifiers.StructureChangedEvent"))
        {
            // The runtimeId argument is dropped here, unlike the real StructureChangedEventArgs,
            // which keeps it and returns it from GetRuntimeId.
            StructureChangeType = structureChangeType;
        }

        public StructureChangeType StructureChangeType { get; }
    }

    public delegate void AutomationEventHandler(object sender, AutomationEventArgs e);

    public delegate void AutomationPropertyChangedEventHandler(object sender, AutomationPropertyChangedEventArgs e);

    public delegate void StructureChangedEventHandler(object sender, StructureChangedEventArgs e);

    /// <summary>
    /// Handler registration. Nothing in the empty tree changes, so registered handlers are kept
    /// only to be removed again and are never raised.
    /// </summary>
    public static class Automation
    {
        private static readonly List<Delegate> Handlers = new();

        /// <summary>
        /// The event id, element and scope are ignored here, unlike the real Automation class,
        /// which subscribes the handler to that event on that element and scope.
        /// </summary>
        public static void AddAutomationEventHandler(AutomationEvent eventId, AutomationElement element, TreeScope scope, AutomationEventHandler eventHandler) => Add(eventHandler);

        public static void RemoveAutomationEventHandler(AutomationEvent eventId, AutomationElement element, AutomationEventHandler eventHandler) => Remove(eventHandler);

        public static void AddAutomationPropertyChangedEventHandler(AutomationElement element, TreeScope scope, AutomationPropertyChangedEventHandler eventHandler, params AutomationProperty[] properties) => Add(eventHandler);

        public static void RemoveAutomationPropertyChangedEventHandler(AutomationElement element, AutomationPropertyChangedEventHandler eventHandler) => Remove(eventHandler);

        public static void AddStructureChangedEventHandler(AutomationElement element, TreeScope scope, StructureChangedEventHandler eventHandler) => Add(eventHandler);

        public static void RemoveStructureChangedEventHandler(AutomationElement element, StructureChangedEventHandler eventHandler) => Remove(eventHandler);

        private static void Add(Delegate handler)
        {
            lock (Handlers)
            {
                Handlers.Add(handler);
            }
        }

        private static void Remove(Delegate handler)
        {
            lock (Handlers)
            {
                Handlers.Remove(handler);
            }
        }
    }
}
