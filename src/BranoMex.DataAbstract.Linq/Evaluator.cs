/*
 * Pre-computes the parts of an expression tree that do not depend on lambda parameters and
 * replaces each with a constant. Eval runs two passes with one visitor. The first visit only marks
 * candidate nodes in fCandidates; then fEvaluate is set, and the second visit compiles and runs
 * the highest candidates it meets. For x => x.Age > 2 + 3, the default rule rejects x, so x.Age
 * and the comparison are not marked, while 2 + 3 becomes the constant 5.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace BranoMex.DataAbstract.Linq
{
    class Evaluator : ExpressionVisitor
    {
        bool fEvaluate;
        /// <summary>
        /// Set when a node or any of its descendants cannot be evaluated. It is saved and reset
        /// around each node, so it flows up to ancestors without stopping a later sibling from
        /// being marked.
        /// </summary>
        bool fCannotEval;

        Func<Expression, bool> fCanEvaluate;

        protected static bool DefaultCanEvaluate(Expression expr)
            => expr.NodeType != ExpressionType.Parameter;

        private HashSet<Expression> fCandidates = new HashSet<Expression>();

        private Evaluator()
        {
        }

        public static Expression Eval(Expression anExpression, Func<Expression, bool> aCanEval = null)
        {
            var lEvaluator = new Evaluator();

            if (aCanEval == null)
                lEvaluator.fCanEvaluate = Evaluator.DefaultCanEvaluate;
            else
                lEvaluator.fCanEvaluate = aCanEval;

            lEvaluator.Visit(anExpression);
            lEvaluator.fEvaluate = true;

            return lEvaluator.Visit(anExpression);
        }

        public override Expression Visit(Expression val)
        {
            if (fEvaluate)
            {
                if (fCandidates.Contains(val))
                {
                    if (val.NodeType == ExpressionType.Constant)
                        return val;
                    try
                    {
                        // Wraps the candidate in a parameterless lambda, compiles it and invokes
                        // it. Its children are not visited, so only the outermost candidate runs.
                        return Expression.Constant(Expression.Lambda(val).Compile().DynamicInvoke(null), val.Type);
                    }
                    catch (Exception e)
                    {
                        if (e is System.Reflection.TargetInvocationException && e.InnerException != null)
                            e = e.InnerException;
                        throw new LinqException(
                            string.Format(
                                "Exception while evaluating expression \"{0}\": {1}",
                                val.ToString(),
                                e.Message),
                            e);
                    }
                }
                else
                    return base.Visit(val);
            }
            else
            {
                if (val != null)
                {
                    var lSaveCannotEval = fCannotEval;
                    fCannotEval = false;
                    base.Visit(val);
                    if (!fCannotEval)
                        if (fCanEvaluate(val))
                            fCandidates.Add(val);
                        else
                            fCannotEval = true;
                    fCannotEval = fCannotEval ? true : lSaveCannotEval;
                }
                return val;
            }
        }
    }
}
