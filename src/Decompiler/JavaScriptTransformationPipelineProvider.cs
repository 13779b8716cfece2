/*
 * Builds the JavaScript transformation pipeline from the ActionScript one. It drops the steps
 * whose exact runtime type is listed as unsupported and appends one FullyQualifyTypes step at the
 * end, so that step runs after all inherited steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using cil2as.Configuration;
using cil2as.Decompiler.Transforms;
using ICSharpCode.Decompiler.Ast.Transforms;

namespace cil2as.Decompiler
{
    internal class JavaScriptTransformationPipelineProvider : ActionScriptTransformationPipelineProvider
    {
        public JavaScriptTransformationPipelineProvider(ServiceProvider serviceProvider) : base(serviceProvider)
        {
        }

        private static IEnumerable<Type> UnsupportedSteps()
        {
            return new[]
            {
                typeof (RemoveEnclosingTypeReferences),
                typeof (OrganizeImports)
            };
        }

        public override IAstTransform[] ActivateTransformationPipeline()
        {
            // The filter compares exact types, so a subclass of a listed step is kept;
            // UnsupportedSteps builds a fresh array for every step it checks.
            return base.ActivateTransformationPipeline()
                .Where(t => !UnsupportedSteps().Contains(t.GetType()))
                .Concat(new[] {Activate<FullyQualifyTypes>()})
                .ToArray();
        }
    }
}
