/*
 * Double-dispatch hook: a command passes itself to the matching visitor method.
 */
namespace Com.Jalsarix.SmartCard.Impl.Commands {
    internal interface SupportsVisitor<T> {
        void Accept(T visitor);
    }
}
