/*
 * Build casts the incoming component to CustomBonusComponent, which throws for any other type, and
 * passes it to _Build; Main.Load registers an instance of this builder.
 */
using JetBrains.Annotations;
using Model;
using Model.Definition;
using Model.ComponentBuilders;
namespace MellaLin
{
    [ComponentBuilder]
    public class CustomBonusComponentBuilder : IComponentBuilder
    {
        public System.Type ComponentType => typeof(CustomBonusComponent);

        public void Build(ComponentBuilderContext ctx, Component component)
        {
            _Build(ctx, (CustomBonusComponent)component);
        }

        private void _Build(ComponentBuilderContext ctx, CustomBonusComponent component)
        {
        }

    }
}
