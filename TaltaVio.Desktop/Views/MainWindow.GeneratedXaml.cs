/*
 * Builds small Avalonia control trees for `MainWindow`, one per static `Build_N` method. Each call
 * takes an `IServiceProvider`, creates a fresh root (a `StackPanel`, a `Grid` or a lone
 * `TextBlock`), sets fixed layout and font values, and binds each `TextBlock.Text` to a property
 * through a compiled binding path. Every method follows the same protocol on a shared context
 * object. It creates the context, sets `IntermediateRoot`, calls `BeginInit`, and then for each
 * child does push-parent, configure, bind, pop-parent and `EndInit`. It finishes by popping and
 * ending the root. The context's `ProvideTargetProperty` is set only around each `ProvideValue`
 * call and cleared right after, so no binding sees a target that belongs to another element.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace TaltaVio.Desktop.Views;

public partial class MainWindow : Window
{
    private partial class XamlClosure_3
    {
        /// <summary>
        /// Returns a `StackPanel` with a margin of 4 on the left and right and 8 on the top and
        /// bottom. It holds two stacked `TextBlock`s: a semibold one bound through one path and a
        /// plain one bound through another. Every call creates a new, independent tree, so the
        /// caller owns the returned object and nothing is shared between calls except the static
        /// binding path definitions.
        /// </summary>
        public static object Build_8(IServiceProvider P_0)
        {
            // The context comes from the supplied service provider. It carries the parent stack
            // and target-property slot that the compiled binding extensions read while they
            // produce their binding objects.
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context = CreateContext(P_0);
            // The root is recorded on the context before any child exists, so markup extensions
            // that run during construction can reach the tree's root.
            context.IntermediateRoot = new StackPanel();
            object obj = context.IntermediateRoot;
            ((global::System.ComponentModel.ISupportInitialize)obj).BeginInit();
            // `obj` and `stackPanel` are the same instance. `obj` is kept for the
            // `ISupportInitialize` calls and the return value, and `stackPanel` for typed property
            // access.
            StackPanel stackPanel = (StackPanel)obj;
            // This push is matched by the last `PopParent` near the end of the method. Any child
            // created in between sees this panel as its enclosing parent, so an unbalanced push or
            // pop would give later siblings the wrong ancestor.
            context.PushParent(stackPanel);
            // Avalonia's `Thickness` takes left, top, right, bottom. Here that means 4 units on
            // each side horizontally and 8 above and below, so two such panels stacked vertically
            // sit 16 units apart.
            stackPanel.Margin = new Thickness(4.0, 8.0, 4.0, 8.0);
            object result = obj;
            StackPanel sCOPE_14 = stackPanel;
            StackPanel sCOPE_15 = stackPanel;
            // Children are appended in order, and a `StackPanel` lays them out in that order:
            // vertically, since no `Orientation` is set.
            global::Avalonia.Controls.Controls children = ((Panel)stackPanel).Children;
            // The child is added to the panel while it is still inside `BeginInit`, so its
            // properties and binding are applied before its `EndInit` closes initialization.
            TextBlock textBlock = new TextBlock();
            TextBlock textBlock2 = textBlock;
            ((global::System.ComponentModel.ISupportInitialize)textBlock).BeginInit();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)children).Add((global::Avalonia.Controls.Control)textBlock);
            TextBlock textBlock3 = textBlock2;
            TextBlock textBlock4 = textBlock3;
            // The `TextBlock` becomes the current parent for the duration of its own binding, then
            // is popped before the next sibling is built.
            context.PushParent(textBlock4);
            textBlock4.FontWeight = FontWeight.SemiBold;
            global::Avalonia.Controls.TextBlock textBlock5 = textBlock4;
            global::Avalonia.StyledProperty<string?> textProperty = TextBlock.TextProperty;
            // A single-step path built with an INPC accessor, so the text follows change
            // notifications of that one property on the binding's source object.
            CompiledBindingExtension compiledBindingExtension = new CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.TypeReference(), new Func<global::System.WeakReference<object?>, global::Avalonia.Data.Core.IPropertyInfo?, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> arg = context;
            // `ProvideValue` reads the target property from the context, so it must be set
            // immediately before the call.
            context.ProvideTargetProperty = TextBlock.TextProperty;
            object obj2 = compiledBindingExtension.ProvideValue((IServiceProvider)arg);
            // This is cleared straight after, so a later `ProvideValue` for another element cannot
            // pick up `TextBlock.TextProperty` by mistake.
            context.ProvideTargetProperty = null;
            ((AvaloniaObject)textBlock5).Bind((AvaloniaProperty)textProperty, (BindingBase)obj2);
            // The pop balances the push made for this `TextBlock`, restoring the panel as the
            // current parent before the second child is created.
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)textBlock3).EndInit();
            // `sCOPE_14` is the same root panel, so the second `TextBlock` is appended after the
            // first and appears below it.
            global::Avalonia.Controls.Controls children2 = ((Panel)sCOPE_14).Children;
            // The second line has no weight, size or brush set, so it renders with inherited or
            // default text styling.
            TextBlock textBlock6 = new TextBlock();
            TextBlock item = textBlock6;
            ((global::System.ComponentModel.ISupportInitialize)textBlock6).BeginInit();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)children2).Add((global::Avalonia.Controls.Control)textBlock6);
            TextBlock textBlock7 = item;
            textBlock4 = textBlock7;
            context.PushParent(textBlock4);
            global::Avalonia.Controls.TextBlock textBlock8 = textBlock4;
            global::Avalonia.StyledProperty<string?> textProperty2 = TextBlock.TextProperty;
            CompiledBindingExtension compiledBindingExtension2 = new CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.TypeReference2(), new Func<global::System.WeakReference<object?>, global::Avalonia.Data.Core.IPropertyInfo?, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> arg2 = context;
            context.ProvideTargetProperty = TextBlock.TextProperty;
            object obj3 = compiledBindingExtension2.ProvideValue((IServiceProvider)arg2);
            context.ProvideTargetProperty = null;
            ((AvaloniaObject)textBlock8).Bind((AvaloniaProperty)textProperty2, (BindingBase)obj3);
            // `EndInit` on each child runs before `EndInit` on the root, so each element finishes
            // initialization inside an initializing parent.
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)textBlock7).EndInit();
            // This final pop matches the push made for the root panel, which leaves the context's
            // parent stack as it was after `CreateContext`.
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)obj).EndInit();
            // `result` is the same object as `IntermediateRoot`, returned untyped so that callers
            // cast it to the control type they expect.
            return result;
        }

        /// <summary>
        /// It has the same two-line layout as `Build_8`, but tighter: the margin is 2 horizontally
        /// and 5 vertically. The semibold line is bound through a two-step path, and the second
        /// line is smaller and drawn with a fixed brush.
        /// </summary>
        public static object Build_9(IServiceProvider P_0)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context = CreateContext(P_0);
            context.IntermediateRoot = new StackPanel();
            object obj = context.IntermediateRoot;
            ((global::System.ComponentModel.ISupportInitialize)obj).BeginInit();
            StackPanel stackPanel = (StackPanel)obj;
            context.PushParent(stackPanel);
            // With 2 and 5 units per side, two consecutive panels of this kind sit 10 units apart
            // vertically, compared with 16 for the 4/8 margin used by `Build_8` and `Build_14`.
            stackPanel.Margin = new Thickness(2.0, 5.0, 2.0, 5.0);
            object result = obj;
            StackPanel sCOPE_14 = stackPanel;
            StackPanel sCOPE_15 = stackPanel;
            global::Avalonia.Controls.Controls children = ((Panel)stackPanel).Children;
            TextBlock textBlock = new TextBlock();
            TextBlock textBlock2 = textBlock;
            ((global::System.ComponentModel.ISupportInitialize)textBlock).BeginInit();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)children).Add((global::Avalonia.Controls.Control)textBlock);
            TextBlock textBlock3 = textBlock2;
            TextBlock textBlock4 = textBlock3;
            context.PushParent(textBlock4);
            textBlock4.FontWeight = FontWeight.SemiBold;
            global::Avalonia.Controls.TextBlock textBlock5 = textBlock4;
            global::Avalonia.StyledProperty<string?> textProperty = TextBlock.TextProperty;
            // The path has two `Property` steps. The first resolves an intermediate object on the
            // source, and the second reads a property from that object. Each step uses an INPC
            // accessor, so a change to either the outer property or the inner one updates the
            // text. If the first step yields null, the second step has no object to read from.
            CompiledBindingExtension compiledBindingExtension = new CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.TypeReference5(), new Func<global::System.WeakReference<object?>, global::Avalonia.Data.Core.IPropertyInfo?, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Property(CompiledAvaloniaXaml.XamlIlHelpers.TypeReference6(), new Func<global::System.WeakReference<object?>, global::Avalonia.Data.Core.IPropertyInfo?, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> arg = context;
            context.ProvideTargetProperty = TextBlock.TextProperty;
            object obj2 = compiledBindingExtension.ProvideValue((IServiceProvider)arg);
            context.ProvideTargetProperty = null;
            ((AvaloniaObject)textBlock5).Bind((AvaloniaProperty)textProperty, (BindingBase)obj2);
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)textBlock3).EndInit();
            global::Avalonia.Controls.Controls children2 = ((Panel)sCOPE_14).Children;
            TextBlock textBlock6 = new TextBlock();
            TextBlock item = textBlock6;
            ((global::System.ComponentModel.ISupportInitialize)textBlock6).BeginInit();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)children2).Add((global::Avalonia.Controls.Control)textBlock6);
            TextBlock textBlock7 = item;
            textBlock4 = textBlock7;
            context.PushParent(textBlock4);
            // A font size of 12 makes this line smaller than the default-size first line, which
            // keeps a visual hierarchy between the two lines.
            textBlock4.FontSize = 12.0;
            // The brush is built from a packed color value. The same value is used for the
            // secondary lines in `Build_9`, `Build_10`, `Build_13` and `Build_14`, so changing it
            // in one place alone makes these layouts differ.
            textBlock4.Foreground = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4284050023u);
            global::Avalonia.Controls.TextBlock textBlock8 = textBlock4;
            global::Avalonia.StyledProperty<string?> textProperty2 = TextBlock.TextProperty;
            CompiledBindingExtension compiledBindingExtension2 = new CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.TypeReference7(), new Func<global::System.WeakReference<object?>, global::Avalonia.Data.Core.IPropertyInfo?, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> arg2 = context;
            context.ProvideTargetProperty = TextBlock.TextProperty;
            object obj3 = compiledBindingExtension2.ProvideValue((IServiceProvider)arg2);
            context.ProvideTargetProperty = null;
            ((AvaloniaObject)textBlock8).Bind((AvaloniaProperty)textProperty2, (BindingBase)obj3);
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)textBlock7).EndInit();
            // The root's pop and `EndInit` come last, after both children have completed, in the
            // same nesting order as in `Build_8`.
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)obj).EndInit();
            return result;
        }

        /// <summary>
        /// Returns a two-column `Grid`. The left column holds a `StackPanel` with a 16-point
        /// semibold title and a wrapping description, both bound. The right column holds a fixed
        /// status label with its own brush, vertically centered. The left column stretches and the
        /// right one takes only the width of its text.
        /// </summary>
        public static object Build_10(IServiceProvider P_0)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context = CreateContext(P_0);
            context.IntermediateRoot = new Grid();
            object obj = context.IntermediateRoot;
            ((global::System.ComponentModel.ISupportInitialize)obj).BeginInit();
            Grid grid = (Grid)obj;
            context.PushParent(grid);
            object result = obj;
            Grid sCOPE_14 = grid;
            Grid sCOPE_15 = grid;
            // The column definitions are assembled in a new collection and assigned in one step,
            // rather than by adding to the grid's existing collection.
            Avalonia.Controls.ColumnDefinitions columnDefinitions = new Avalonia.Controls.ColumnDefinitions();
            ((global::Avalonia.Collections.AvaloniaList<Avalonia.Controls.ColumnDefinition>)columnDefinitions).Capacity = 2;
            ((global::Avalonia.Collections.AvaloniaList<Avalonia.Controls.ColumnDefinition>)columnDefinitions).Add(new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(1.0, global::Avalonia.Controls.GridUnitType.Star)));
            ((global::Avalonia.Collections.AvaloniaList<Avalonia.Controls.ColumnDefinition>)columnDefinitions).Add(new Avalonia.Controls.ColumnDefinition(new Avalonia.Controls.GridLength(0.0, global::Avalonia.Controls.GridUnitType.Auto)));
            // The first column is star-sized and the second auto-sized. For example, if the grid
            // gets 400 units of width, the margin removes 5 + 5 to leave 390. If the auto column's
            // text needs 80 and the column spacing is 12, the star column receives 390 − 80 − 12 =
            // 298.
            sCOPE_15.ColumnDefinitions = columnDefinitions;
            // Horizontal margin 5 and vertical margin 9; this is the largest vertical spacing of
            // the layouts here.
            grid.Margin = new Thickness(5.0, 9.0, 5.0, 9.0);
            // `ColumnSpacing` inserts a 12-unit gap between the two columns, so the status label
            // never touches wrapped description text.
            grid.ColumnSpacing = 12.0;
            global::Avalonia.Controls.Controls children = ((Panel)grid).Children;
            // No `Grid.SetColumn` is called for this panel, so it stays in column 0, the star
            // column.
            StackPanel stackPanel = new StackPanel();
            StackPanel stackPanel2 = stackPanel;
            ((global::System.ComponentModel.ISupportInitialize)stackPanel).BeginInit();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)children).Add((global::Avalonia.Controls.Control)stackPanel);
            StackPanel stackPanel3 = stackPanel2;
            StackPanel stackPanel4 = stackPanel3;
            context.PushParent(stackPanel4);
            // `Spacing` of 3 separates the title from the description inside the left column.
            stackPanel4.Spacing = 3.0;
            StackPanel sCOPE_16 = stackPanel4;
            StackPanel sCOPE_17 = stackPanel4;
            global::Avalonia.Controls.Controls children2 = ((Panel)stackPanel4).Children;
            TextBlock textBlock = new TextBlock();
            TextBlock textBlock2 = textBlock;
            ((global::System.ComponentModel.ISupportInitialize)textBlock).BeginInit();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)children2).Add((global::Avalonia.Controls.Control)textBlock);
            TextBlock textBlock3 = textBlock2;
            TextBlock textBlock4 = textBlock3;
            context.PushParent(textBlock4);
            // Size 16 and semibold set the title apart from the description beneath it. This is
            // the only layout here that sets an explicit title size.
            textBlock4.FontSize = 16.0;
            textBlock4.FontWeight = FontWeight.SemiBold;
            global::Avalonia.Controls.TextBlock textBlock5 = textBlock4;
            global::Avalonia.StyledProperty<string?> textProperty = TextBlock.TextProperty;
            CompiledBindingExtension compiledBindingExtension = new CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.TypeReference4(), new Func<global::System.WeakReference<object?>, global::Avalonia.Data.Core.IPropertyInfo?, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> arg = context;
            context.ProvideTargetProperty = TextBlock.TextProperty;
            object obj2 = compiledBindingExtension.ProvideValue((IServiceProvider)arg);
            context.ProvideTargetProperty = null;
            ((AvaloniaObject)textBlock5).Bind((AvaloniaProperty)textProperty, (BindingBase)obj2);
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)textBlock3).EndInit();
            global::Avalonia.Controls.Controls children3 = ((Panel)sCOPE_16).Children;
            TextBlock textBlock6 = new TextBlock();
            TextBlock item = textBlock6;
            ((global::System.ComponentModel.ISupportInitialize)textBlock6).BeginInit();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)children3).Add((global::Avalonia.Controls.Control)textBlock6);
            TextBlock textBlock7 = item;
            textBlock4 = textBlock7;
            context.PushParent(textBlock4);
            // The description uses the shared secondary brush, the same packed value used for the
            // secondary lines in the other layouts.
            textBlock4.Foreground = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4284050023u);
            global::Avalonia.Controls.TextBlock sCOPE_18 = textBlock4;
            global::Avalonia.Controls.TextBlock sCOPE_19 = textBlock4;
            global::Avalonia.StyledProperty<string?> textProperty2 = TextBlock.TextProperty;
            CompiledBindingExtension compiledBindingExtension2 = new CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.TypeReference3(), new Func<global::System.WeakReference<object?>, global::Avalonia.Data.Core.IPropertyInfo?, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> arg2 = context;
            context.ProvideTargetProperty = TextBlock.TextProperty;
            object obj3 = compiledBindingExtension2.ProvideValue((IServiceProvider)arg2);
            context.ProvideTargetProperty = null;
            ((AvaloniaObject)sCOPE_19).Bind((AvaloniaProperty)textProperty2, (BindingBase)obj3);
            // Wrapping is set after the binding is attached; the two properties are independent,
            // so the order has no effect. Wrapping needs a bounded width. In the star column it
            // gets one, so long descriptions break into several lines instead of pushing the
            // status label aside.
            sCOPE_18.TextWrapping = TextWrapping.Wrap;
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)textBlock7).EndInit();
            // The left `StackPanel` is popped and ended before the status label is created, so the
            // label is built with the grid as its current parent.
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)stackPanel2).EndInit();
            // The label is added straight to the grid's children. It never calls `PushParent`,
            // because it has no binding and therefore no markup extension that would read the
            // parent stack.
            global::Avalonia.Controls.Controls children4 = ((Panel)sCOPE_14).Children;
            TextBlock textBlock8 = new TextBlock();
            TextBlock textBlock9 = textBlock8;
            ((global::System.ComponentModel.ISupportInitialize)textBlock8).BeginInit();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)children4).Add((global::Avalonia.Controls.Control)textBlock8);
            TextBlock sCOPE_20 = textBlock9;
            // Column index 1 puts the label in the auto-sized column, so the column's width equals
            // the label's measured text width.
            Grid.SetColumn((Control)textBlock9, 1);
            // Centering keeps the single-line label level with the middle of the title and
            // description block when the description wraps onto several lines.
            textBlock9.VerticalAlignment = global::Avalonia.Layout.VerticalAlignment.Center;
            // This brush value is used only for this label, which gives the status text a color
            // distinct from the secondary text.
            textBlock9.Foreground = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4280119135u);
            // The text is a literal rather than a binding. Every tree built here shows
            // "Configurado" whatever the bound data holds.
            textBlock9.Text = "Configurado";
            ((global::System.ComponentModel.ISupportInitialize)textBlock8).EndInit();
            // This pop balances the push made for the grid root at the start of the method.
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)obj).EndInit();
            return result;
        }

        /// <summary>
        /// Returns a single unstyled `TextBlock` whose `Text` is bound through one compiled path.
        /// The root is also the only element, so there are no children and only one push/pop pair.
        /// </summary>
        public static object Build_11(IServiceProvider P_0)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context = CreateContext(P_0);
            // The `TextBlock` itself is the intermediate root, so it is returned directly and no
            // panel wraps it.
            context.IntermediateRoot = new TextBlock();
            object obj = context.IntermediateRoot;
            ((global::System.ComponentModel.ISupportInitialize)obj).BeginInit();
            TextBlock textBlock = (TextBlock)obj;
            context.PushParent(textBlock);
            object result = obj;
            TextBlock sCOPE_14 = textBlock;
            global::Avalonia.StyledProperty<string?> textProperty = TextBlock.TextProperty;
            // The binding is attached after `BeginInit` and before `EndInit`, the same order used
            // for children in the panel-based methods.
            CompiledBindingExtension compiledBindingExtension = new CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.TypeReference16(), new Func<global::System.WeakReference<object?>, global::Avalonia.Data.Core.IPropertyInfo?, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> arg = context;
            context.ProvideTargetProperty = TextBlock.TextProperty;
            object obj2 = compiledBindingExtension.ProvideValue((IServiceProvider)arg);
            context.ProvideTargetProperty = null;
            ((AvaloniaObject)sCOPE_14).Bind((AvaloniaProperty)textProperty, (BindingBase)obj2);
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)obj).EndInit();
            // Without any explicit font, weight or brush, this text takes its styling from
            // defaults or from whatever container the caller places it in.
            return result;
        }

        /// <summary>
        /// Identical in structure to `Build_11`, a lone bound `TextBlock`; only the property path
        /// it binds to differs.
        /// </summary>
        public static object Build_12(IServiceProvider P_0)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context = CreateContext(P_0);
            context.IntermediateRoot = new TextBlock();
            object obj = context.IntermediateRoot;
            ((global::System.ComponentModel.ISupportInitialize)obj).BeginInit();
            TextBlock textBlock = (TextBlock)obj;
            context.PushParent(textBlock);
            object result = obj;
            TextBlock sCOPE_14 = textBlock;
            global::Avalonia.StyledProperty<string?> textProperty = TextBlock.TextProperty;
            // The path differs from `Build_11`'s path. Changing how one of these renders requires
            // editing each method separately, because nothing is shared between them except the
            // accessor factory.
            CompiledBindingExtension compiledBindingExtension = new CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.TypeReference17(), new Func<global::System.WeakReference<object?>, global::Avalonia.Data.Core.IPropertyInfo?, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> arg = context;
            context.ProvideTargetProperty = TextBlock.TextProperty;
            object obj2 = compiledBindingExtension.ProvideValue((IServiceProvider)arg);
            context.ProvideTargetProperty = null;
            ((AvaloniaObject)sCOPE_14).Bind((AvaloniaProperty)textProperty, (BindingBase)obj2);
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)obj).EndInit();
            return result;
        }

        /// <summary>
        /// Same structure and styling as `Build_9`: a 2/5 margin, a semibold first line, and a
        /// 12-point second line with the shared secondary brush. The difference is that both lines
        /// here use single-step binding paths.
        /// </summary>
        public static object Build_13(IServiceProvider P_0)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context = CreateContext(P_0);
            context.IntermediateRoot = new StackPanel();
            object obj = context.IntermediateRoot;
            ((global::System.ComponentModel.ISupportInitialize)obj).BeginInit();
            StackPanel stackPanel = (StackPanel)obj;
            context.PushParent(stackPanel);
            // The margin matches `Build_9` rather than `Build_8`, so trees from these two methods
            // line up with the same spacing.
            stackPanel.Margin = new Thickness(2.0, 5.0, 2.0, 5.0);
            object result = obj;
            StackPanel sCOPE_14 = stackPanel;
            StackPanel sCOPE_15 = stackPanel;
            global::Avalonia.Controls.Controls children = ((Panel)stackPanel).Children;
            TextBlock textBlock = new TextBlock();
            TextBlock textBlock2 = textBlock;
            ((global::System.ComponentModel.ISupportInitialize)textBlock).BeginInit();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)children).Add((global::Avalonia.Controls.Control)textBlock);
            TextBlock textBlock3 = textBlock2;
            TextBlock textBlock4 = textBlock3;
            context.PushParent(textBlock4);
            textBlock4.FontWeight = FontWeight.SemiBold;
            global::Avalonia.Controls.TextBlock textBlock5 = textBlock4;
            global::Avalonia.StyledProperty<string?> textProperty = TextBlock.TextProperty;
            CompiledBindingExtension compiledBindingExtension = new CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.TypeReference18(), new Func<global::System.WeakReference<object?>, global::Avalonia.Data.Core.IPropertyInfo?, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> arg = context;
            context.ProvideTargetProperty = TextBlock.TextProperty;
            object obj2 = compiledBindingExtension.ProvideValue((IServiceProvider)arg);
            context.ProvideTargetProperty = null;
            ((AvaloniaObject)textBlock5).Bind((AvaloniaProperty)textProperty, (BindingBase)obj2);
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)textBlock3).EndInit();
            global::Avalonia.Controls.Controls children2 = ((Panel)sCOPE_14).Children;
            TextBlock textBlock6 = new TextBlock();
            TextBlock item = textBlock6;
            ((global::System.ComponentModel.ISupportInitialize)textBlock6).BeginInit();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)children2).Add((global::Avalonia.Controls.Control)textBlock6);
            TextBlock textBlock7 = item;
            textBlock4 = textBlock7;
            context.PushParent(textBlock4);
            textBlock4.FontSize = 12.0;
            textBlock4.Foreground = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4284050023u);
            global::Avalonia.Controls.TextBlock textBlock8 = textBlock4;
            global::Avalonia.StyledProperty<string?> textProperty2 = TextBlock.TextProperty;
            // The second line's path is a single property step, so a null source leaves this line
            // without a bound value instead of traversing further.
            CompiledBindingExtension compiledBindingExtension2 = new CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.TypeReference19(), new Func<global::System.WeakReference<object?>, global::Avalonia.Data.Core.IPropertyInfo?, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> arg2 = context;
            context.ProvideTargetProperty = TextBlock.TextProperty;
            object obj3 = compiledBindingExtension2.ProvideValue((IServiceProvider)arg2);
            context.ProvideTargetProperty = null;
            ((AvaloniaObject)textBlock8).Bind((AvaloniaProperty)textProperty2, (BindingBase)obj3);
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)textBlock7).EndInit();
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)obj).EndInit();
            return result;
        }

        /// <summary>
        /// It has the same 4/8 margin and semibold first line as `Build_8`. The second line adds
        /// the shared secondary brush and wrapping, so a long bound text breaks across lines within
        /// the panel's width.
        /// </summary>
        public static object Build_14(IServiceProvider P_0)
        {
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> context = CreateContext(P_0);
            context.IntermediateRoot = new StackPanel();
            object obj = context.IntermediateRoot;
            ((global::System.ComponentModel.ISupportInitialize)obj).BeginInit();
            StackPanel stackPanel = (StackPanel)obj;
            context.PushParent(stackPanel);
            stackPanel.Margin = new Thickness(4.0, 8.0, 4.0, 8.0);
            object result = obj;
            StackPanel sCOPE_14 = stackPanel;
            StackPanel sCOPE_15 = stackPanel;
            global::Avalonia.Controls.Controls children = ((Panel)stackPanel).Children;
            TextBlock textBlock = new TextBlock();
            TextBlock textBlock2 = textBlock;
            ((global::System.ComponentModel.ISupportInitialize)textBlock).BeginInit();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)children).Add((global::Avalonia.Controls.Control)textBlock);
            TextBlock textBlock3 = textBlock2;
            TextBlock textBlock4 = textBlock3;
            context.PushParent(textBlock4);
            textBlock4.FontWeight = FontWeight.SemiBold;
            global::Avalonia.Controls.TextBlock textBlock5 = textBlock4;
            global::Avalonia.StyledProperty<string?> textProperty = TextBlock.TextProperty;
            CompiledBindingExtension compiledBindingExtension = new CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.TypeReference20(), new Func<global::System.WeakReference<object?>, global::Avalonia.Data.Core.IPropertyInfo?, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> arg = context;
            context.ProvideTargetProperty = TextBlock.TextProperty;
            object obj2 = compiledBindingExtension.ProvideValue((IServiceProvider)arg);
            context.ProvideTargetProperty = null;
            ((AvaloniaObject)textBlock5).Bind((AvaloniaProperty)textProperty, (BindingBase)obj2);
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)textBlock3).EndInit();
            global::Avalonia.Controls.Controls children2 = ((Panel)sCOPE_14).Children;
            TextBlock textBlock6 = new TextBlock();
            TextBlock item = textBlock6;
            ((global::System.ComponentModel.ISupportInitialize)textBlock6).BeginInit();
            ((global::Avalonia.Collections.AvaloniaList<global::Avalonia.Controls.Control>)children2).Add((global::Avalonia.Controls.Control)textBlock6);
            TextBlock textBlock7 = item;
            textBlock4 = textBlock7;
            context.PushParent(textBlock4);
            // This brush matches the secondary lines of `Build_9`, `Build_10` and `Build_13`.
            // There is no font size here, so the text keeps the default size, unlike the 12-point
            // lines.
            textBlock4.Foreground = new global::Avalonia.Media.Immutable.ImmutableSolidColorBrush(4284050023u);
            // Wrapping is set here before the binding, while in `Build_10` it is set after the
            // binding; both orders give the same result. It only takes effect when the panel is
            // given a finite width by its container.
            textBlock4.TextWrapping = TextWrapping.Wrap;
            global::Avalonia.Controls.TextBlock textBlock8 = textBlock4;
            global::Avalonia.StyledProperty<string?> textProperty2 = TextBlock.TextProperty;
            CompiledBindingExtension compiledBindingExtension2 = new CompiledBindingExtension(new global::Avalonia.Data.CompiledBindingPathBuilder().Property(CompiledAvaloniaXaml.XamlIlHelpers.TypeReference21(), new Func<global::System.WeakReference<object?>, global::Avalonia.Data.Core.IPropertyInfo?, global::Avalonia.Data.Core.Plugins.IPropertyAccessor>(global::Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings.PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)).Build());
            CompiledAvaloniaXaml.XamlIlContext.Context<MainWindow> arg2 = context;
            context.ProvideTargetProperty = TextBlock.TextProperty;
            object obj3 = compiledBindingExtension2.ProvideValue((IServiceProvider)arg2);
            context.ProvideTargetProperty = null;
            ((AvaloniaObject)textBlock8).Bind((AvaloniaProperty)textProperty2, (BindingBase)obj3);
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)textBlock7).EndInit();
            // The last pop and `EndInit` close the root after both children, leaving the context's
            // parent stack balanced for the next build.
            context.PopParent();
            ((global::System.ComponentModel.ISupportInitialize)obj).EndInit();
            return result;
        }
    }
}
