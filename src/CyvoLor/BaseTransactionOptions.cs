/*
 * A base option with empty hooks, so subclasses override only the transaction stages they need.
 */
namespace CyvoLor
{
    public class BaseTransactionOptions : ITransactionOptions
    {
        public virtual void PreWrite()
        {
        }

        public virtual void PostWrite()
        {
        }

        public virtual void PreRead()
        {
        }

        public virtual void PostRead()
        {
        }

        public virtual void FinishUp()
        {
        }
    }
}
