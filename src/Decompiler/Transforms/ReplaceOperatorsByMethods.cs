/*
 * Turns each user-defined operator declaration into an ordinary method named after its metadata
 * name, such as op_Addition. The method keeps the operator's body, modifiers, return type and
 * parameters, which are detached and moved over. The metadata definition is copied onto the new
 * method. Children are visited first. A missing MethodDefinition annotation throws, because the
 * name comes from it.
 */
using cil2as.Extensions;
using ICSharpCode.Decompiler.CSharp.Syntax;
using Mono.Cecil;

namespace cil2as.Decompiler.Transforms
{
    class ReplaceOperatorsByMethods : DepthFirstAstTransform
    {
        public ReplaceOperatorsByMethods()
        {
        }

        public override object VisitOperatorDeclaration(OperatorDeclaration operatorDeclaration, object data)
        {
            base.VisitOperatorDeclaration(operatorDeclaration, data);
            
            var methodDefinition = operatorDeclaration.Annotation<MethodDefinition>();
            if (methodDefinition == null)
                throw Core.Errors.Unexpected(operatorDeclaration, "MethodDefinition missing from node.");

            var methodDeclaration = new MethodDeclaration
                {
                    Name = methodDefinition.Name,
                    Body = operatorDeclaration.Body.Detach(),
                    Modifiers = operatorDeclaration.Modifiers,
                    ReturnType = operatorDeclaration.ReturnType.Detach()
                };
            methodDeclaration.Parameters.AddRange(operatorDeclaration.Parameters.DetachAll());
            methodDeclaration.AddAnnotation(methodDefinition);
            
            operatorDeclaration.ReplaceWith(methodDeclaration);

            return null;
        }
    }
}
