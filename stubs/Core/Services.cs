// Stand-in for the modelling framework's EcoSpace services (not available here): the service
// interfaces an EcoSpace hands out (type system, OCL, OCL in the database, action language,
// external ids, variables, persistence, dirty list, undo, object factory, extents, state) and the
// helper that fetches them from any service provider, element or object.
using System;
using System.Collections.Generic;
using System.Linq;
using Eco.ObjectRepresentation;
using Eco.UmlRt;

namespace Eco.Services
{
    public interface IEcoServiceProvider
    {
        T GetEcoService<T>() where T : class;
        object GetEcoService(Type serviceType);
    }

    public interface ITypeSystemService
    {
        IEcoTypeSystem TypeSystem { get; }
    }

    /// <summary>Evaluates OCL expressions in memory.</summary>
    public interface IOclService
    {
        IElement Evaluate(string expression);
        IElement Evaluate(string expression, IExternalVariableList variables);
        IElement Evaluate(IElement root, string expression);
        IElement Evaluate(IElement root, string expression, IExternalVariableList variables);
        IElement Evaluate(IElement root, string expression, bool subscribe, IExternalVariableList variables);
        IClassifier ExpressionType(string expression, bool reRaise);
        IClassifier ExpressionType(IClassifier context, string expression, bool reRaise);
        IClassifier ExpressionType(IClassifier context, string expression, bool reRaise, IExternalVariableList variables);
    }

    /// <summary>Evaluates OCL expressions as queries in the persistent storage.</summary>
    public interface IOclPsService
    {
        IObjectList Execute(string expression);
        IObjectList Execute(string expression, int maxAnswers, int offset);
        IObjectList Execute(IElement root, string expression, IExternalVariableList variables);
        IObjectList Execute(IElement root, string expression, IExternalVariableList variables, int maxAnswers);
        IObjectList Execute(IElement root, string expression, IExternalVariableList variables, int maxAnswers, int offset);
        IObjectList Execute(IElement root, IExternalVariableList variables, string expression, int maxAnswers, int offset);
        /// <summary>Evaluates an expression whose result is a value rather than a list of objects.</summary>
        IElement GetValue(IElement root, IExternalVariableList variables, string expression, int maxAnswers, int offset);
        IClassifier ExpressionType(string expression, IClassifier context, bool reRaise, IExternalVariableList variables);
        /// <summary>The storage query the expression becomes (empty when run in memory).</summary>
        string ReturnPlatformQuery(IElement root, IExternalVariableList variables, string expression);
        string ReturnPlatformQueryValue(IElement root, IExternalVariableList variables, string expression);
    }

    /// <summary>Executes action-language (EAL) expressions, which may change objects.</summary>
    public interface IActionLanguageService
    {
        IElement Execute(string expression);
        IElement Execute(string expression, IExternalVariableList variables);
        IElement Execute(IElement root, string expression);
        IElement Execute(IElement root, string expression, IExternalVariableList variables);
        IElement Evaluate(IElement root, string expression, IExternalVariableList variables);
        void TurnOffAllModelSideEffects(bool off);
    }

    public interface IExternalIdService
    {
        string IdForObject(IEcoObject obj);
        IObject ObjectForId(string id);
    }

    public interface IVariableFactoryService
    {
        IModifiableVariableList CreateVariableList();
        IModifiableVariableList CreateVariableList(string name, object value);
        IObjectList CreateUntypedObjectList(bool allowDuplicates);
        IObjectReference CreateTypedNullReference(IClass umlClass);
        IElement CreateConstant(object value);
        IElement CreateVariable(IClassifier type);
        IElement CreateVariable(string typeName);
    }

    public interface IPersistenceService
    {
        bool SupportsSync { get; }
        void Refresh(bool waitForPendingChanges);
        void UpdateDatabase(IObject obj);
        void UpdateDatabaseWithList<T>(IEnumerable<T> objects) where T : IObject;
        void Unload(IObject obj);
    }

    public interface IDirtyListService
    {
        bool HasDirtyObjects();
        IList<IObjectInstance> AllDirtyObjects();
        void Clear();
    }

    public interface IStateService
    {
        bool IsNew(IEcoObject obj);
        bool IsDeleted(IEcoObject obj);
    }

    public interface IUndoService
    {
        void StartTransaction();
        void CommitTransaction();
        void RollbackTransaction();
        bool InTransaction { get; }
    }

    public interface IObjectFactoryService
    {
        IObjectInstance CreateNewObject(IClass umlClass);
        IObjectInstance CreateNewObject(string className);
        IObjectInstance CreateNewLinkObject(IEcoObject end1, IEcoObject end2, IAssociation association);
    }

    public interface IExtentService
    {
        IObjectList AllInstances(IClass umlClass);
        EcoList<T> AllInstances<T>() where T : class;
    }

    /// <summary>Fetches the services from a provider, an object or an element.</summary>
    public static class EcoServiceHelper
    {
        private static T Get<T>(IEcoServiceProvider sp) where T : class { return sp?.GetEcoService<T>(); }
        private static IEcoServiceProvider Sp(IEcoObject o) { return o?.AsIObject()?.ServiceProvider; }

        public static object GetEcoSpaceService(this IEcoServiceProvider sp) { return Eco.Handles.EcoSpace.From(sp); }

        public static ITypeSystemService GetTypeSystemService(this IEcoServiceProvider sp) { return Get<ITypeSystemService>(sp); }
        public static ITypeSystemService GetTypeSystemService(this IEcoObject o) { return Get<ITypeSystemService>(Sp(o)); }
        public static ITypeSystemService GetTypeSystemService(this IObject o) { return Get<ITypeSystemService>(o?.ServiceProvider); }

        public static IOclService GetOclService(this IEcoServiceProvider sp) { return Get<IOclService>(sp); }
        public static IOclService GetOclService(this IEcoObject o) { return Get<IOclService>(Sp(o)); }
        public static IOclService GetOclService(this IObject o) { return Get<IOclService>(o?.ServiceProvider); }

        public static IOclPsService GetOclPsService(this IEcoServiceProvider sp) { return Get<IOclPsService>(sp); }
        public static IOclPsService GetOclPsService(this IEcoObject o) { return Get<IOclPsService>(Sp(o)); }
        public static IOclPsService GetOclPsService(this IObject o) { return Get<IOclPsService>(o?.ServiceProvider); }

        public static IActionLanguageService GetActionLanguageService(this IEcoServiceProvider sp) { return Get<IActionLanguageService>(sp); }
        public static IActionLanguageService GetActionLanguageService(this IEcoObject o) { return Get<IActionLanguageService>(Sp(o)); }
        public static IActionLanguageService GetActionLanguageService(this IObject o) { return Get<IActionLanguageService>(o?.ServiceProvider); }

        public static IExternalIdService GetExternalIdService(this IEcoServiceProvider sp) { return Get<IExternalIdService>(sp); }
        public static IExternalIdService GetExternalIdService(this IEcoObject o) { return Get<IExternalIdService>(Sp(o)); }
        public static IExternalIdService GetExternalIdService(this IObject o) { return Get<IExternalIdService>(o?.ServiceProvider); }

        public static IVariableFactoryService GetVariableFactoryService(this IEcoServiceProvider sp) { return Get<IVariableFactoryService>(sp); }
        public static IVariableFactoryService GetVariableFactoryService(this IEcoObject o) { return Get<IVariableFactoryService>(Sp(o)); }
        public static IVariableFactoryService GetVariableFactoryService(this IObject o) { return Get<IVariableFactoryService>(o?.ServiceProvider); }

        public static IPersistenceService GetPersistenceService(this IEcoServiceProvider sp) { return Get<IPersistenceService>(sp); }
        public static IPersistenceService GetPersistenceService(this IEcoObject o) { return Get<IPersistenceService>(Sp(o)); }
        public static IPersistenceService GetPersistenceService(this IObject o) { return Get<IPersistenceService>(o?.ServiceProvider); }

        public static IDirtyListService GetDirtyListService(this IEcoServiceProvider sp) { return Get<IDirtyListService>(sp); }
        public static IDirtyListService GetDirtyListService(this IEcoObject o) { return Get<IDirtyListService>(Sp(o)); }
        public static IDirtyListService GetDirtyListService(this IObject o) { return Get<IDirtyListService>(o?.ServiceProvider); }

        public static IObjectFactoryService GetObjectFactoryService(this IEcoServiceProvider sp) { return Get<IObjectFactoryService>(sp); }
        public static IExtentService GetExtentService(this IEcoServiceProvider sp) { return Get<IExtentService>(sp); }

        /// <summary>The external id ("Class!key") of an object, or null.</summary>
        public static string ExternalId(this IObject obj)
        {
            return obj == null ? null : GetExternalIdService(obj)?.IdForObject(obj);
        }

        public static string ExternalId(this IEcoObject obj)
        {
            return obj == null ? null : GetExternalIdService(obj)?.IdForObject(obj);
        }
    }

    /// <summary>Shortcut to the OCL service.</summary>
    public static class OclServiceHelper
    {
        public static IOclService GetOclService(IEcoServiceProvider sp) { return sp?.GetEcoService<IOclService>(); }
    }

}

namespace Eco.Exceptions
{
    /// <summary>Raised when an OCL or EAL expression cannot be evaluated.</summary>
    public class EcoOclErrorException : Exception
    {
        public EcoOclErrorException(string expression, string message) : base(message + " in expression: " + expression)
        {
            Expression = expression;
        }

        public string Expression { get; }
    }
}
