// Stand-in for the modelling framework's OCL, OCL-in-storage and action-language (EAL) services
// (not available here). A small in-memory evaluator for the expression forms the project's own
// expressions use: Class.allInstances, Class.oclSingleton, Class.create, self, variables,
// attribute and link navigation (also over collections), ->select/reject/collect/exists/forAll
// (with or without "x |"), ->first/last/size/count/isEmpty/notEmpty/orderBy/orderDescending/
// sum/includes/excludes/at/asSet/asSequence, comparisons, and/or/not, + - * /, string and number
// literals, and in EAL ":=" assignments, link.add(x) / link.remove(x) and ";" sequences. An expression outside these forms
// raises Eco.Exceptions.EcoOclErrorException with the expression (a null result instead when
// OclService.RaiseOnUnsupported is turned off).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Eco.ObjectRepresentation;
using Eco.Services;
using Eco.UmlRt;
using Eco.UmlRt.Impl;

namespace Eco.Handles
{
    public class OclService : IOclService
    {
        public static bool RaiseOnUnsupported { get; set; } = true;

        private readonly EcoSpace space;

        public OclService(EcoSpace space) { this.space = space; }

        public IElement Evaluate(string expression) { return Evaluate(null, expression, null); }
        public IElement Evaluate(string expression, IExternalVariableList variables) { return Evaluate(null, expression, variables); }
        public IElement Evaluate(IElement root, string expression) { return Evaluate(root, expression, null); }
        /// <summary>
        /// This overload ignores subscribe, so no change subscription is ever set up for the result
        /// in this stub, unlike the framework's service, which subscribes the result to changes
        /// when subscribe is true.
        /// </summary>
        public IElement Evaluate(IElement root, string expression, bool subscribe, IExternalVariableList variables) { return Evaluate(root, expression, variables); }

        public IElement Evaluate(IElement root, string expression, IExternalVariableList variables)
        {
            return OclEvaluator.Run(space, root, expression, variables, false);
        }

        public IClassifier ExpressionType(string expression, bool reRaise) { return ExpressionType(null, expression, reRaise, null); }
        public IClassifier ExpressionType(IClassifier context, string expression, bool reRaise) { return ExpressionType(context, expression, reRaise, null); }

        public IClassifier ExpressionType(IClassifier context, string expression, bool reRaise, IExternalVariableList variables)
        {
            try
            {
                // The type here comes from running the expression against a null-valued root and
                // reading the result's type, unlike the framework, which derives it from the
                // expression without evaluating it; an expression that fails on a null root
                // therefore gives null, or throws when reRaise is set.
                IElement root = context is IClass c ? new NullReferenceElement(c, space) : null;
                return OclEvaluator.Run(space, root, expression, variables, false)?.UmlType;
            }
            catch (Exception)
            {
                if (reRaise) throw;
                return null;
            }
        }
    }

    /// <summary>Queries run against the in-memory space, with maxAnswers and offset applied.</summary>
    public class OclPsService : IOclPsService
    {
        private readonly EcoSpace space;

        public OclPsService(EcoSpace space) { this.space = space; }

        public IObjectList Execute(string expression) { return Execute(null, expression, null, -1, 0); }
        public IObjectList Execute(string expression, int maxAnswers, int offset) { return Execute(null, expression, null, maxAnswers, offset); }
        public IObjectList Execute(IElement root, string expression, IExternalVariableList variables) { return Execute(root, expression, variables, -1, 0); }
        public IObjectList Execute(IElement root, string expression, IExternalVariableList variables, int maxAnswers) { return Execute(root, expression, variables, maxAnswers, 0); }

        public IObjectList Execute(IElement root, string expression, IExternalVariableList variables, int maxAnswers, int offset)
        {
            IElement r = OclEvaluator.Run(space, root, expression, variables, false);
            var all = r?.GetAsCollection() ?? new ObjectListElement(space, null);
            var result = new ObjectListElement(space, all.UmlClass);
            int i = 0;
            foreach (object o in all)
            {
                if (i++ < Math.Max(0, offset)) continue;
                if (maxAnswers >= 0 && result.Count >= maxAnswers) break;
                result.AddObject(o);
            }
            return result;
        }

        public IObjectList Execute(IElement root, IExternalVariableList variables, string expression, int maxAnswers, int offset)
        {
            return Execute(root, expression, variables, maxAnswers, offset);
        }

        public IElement GetValue(IElement root, IExternalVariableList variables, string expression, int maxAnswers, int offset)
        {
            IElement r = OclEvaluator.Run(space, root, expression, variables, false);
            return r is IObjectList ? Execute(root, expression, variables, maxAnswers, offset) : r;
        }

        public IClassifier ExpressionType(string expression, IClassifier context, bool reRaise, IExternalVariableList variables)
        {
            return space.Ocl.ExpressionType(context, expression, reRaise, variables);
        }

        /// <summary>
        /// Always returns an empty string in this stub, unlike the framework, which gives the
        /// storage query the expression would run.
        /// </summary>
        public string ReturnPlatformQuery(IElement root, IExternalVariableList variables, string expression) { return ""; }
        public string ReturnPlatformQueryValue(IElement root, IExternalVariableList variables, string expression) { return ""; }
    }

    public class ActionLanguageService : IActionLanguageService
    {
        private readonly EcoSpace space;

        public ActionLanguageService(EcoSpace space) { this.space = space; }

        public bool ModelSideEffectsOff { get; private set; }

        public IElement Execute(string expression) { return Evaluate(null, expression, null); }
        public IElement Execute(string expression, IExternalVariableList variables) { return Evaluate(null, expression, variables); }
        public IElement Execute(IElement root, string expression) { return Evaluate(root, expression, null); }
        public IElement Execute(IElement root, string expression, IExternalVariableList variables) { return Evaluate(root, expression, variables); }

        public IElement Evaluate(IElement root, string expression, IExternalVariableList variables)
        {
            return OclEvaluator.Run(space, root, expression, variables, true);
        }

        public void TurnOffAllModelSideEffects(bool off) { ModelSideEffectsOff = off; }
    }
}
