// Stand-in for the cancel hooks of the private AWS SDK fork (S3Sharp): a user-cancel exception and a pipeline step that throws it.
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.Runtime.Internal;

namespace S3Sharp
{
    public static class AWSSDKUtils
    {
        /// <summary>
        /// Marks the exceptions that mean "the user cancelled".
        /// </summary>
        public interface IUserCancelException
        {
        }

        public class UserCancelException : OperationCanceledException, IUserCancelException
        {
            public UserCancelException() : base("The operation was cancelled by the user")
            {
            }
        }

        static ConditionalWeakTable<IClientConfig, StrongBox<bool>> canceled = new ConditionalWeakTable<IClientConfig, StrongBox<bool>>();
        static bool registered;

        public static bool IsCanceled(IClientConfig config)
        {
            StrongBox<bool> flag;
            return config != null && canceled.TryGetValue(config, out flag) && flag.Value;
        }

        public static void SetCanceled(IClientConfig config, bool value)
        {
            canceled.GetValue(config, _ => new StrongBox<bool>()).Value = value;
        }

        /// <summary>
        /// Drops every Canceled flag, so clients made on the same configs start afresh.
        /// </summary>
        public static void ResetDispatcher()
        {
            canceled = new ConditionalWeakTable<IClientConfig, StrongBox<bool>>();
        }

        /// <summary>
        /// Adds the cancel check to the pipeline of every AWS client made afterwards.
        /// </summary>
        public static void Register()
        {
            lock (typeof(AWSSDKUtils))
            {
                if (registered)
                    return;
                registered = true;
            }
            RuntimePipelineCustomizerRegistry.Instance.Register(new CancelCustomizer());
        }

        class CancelCustomizer : IRuntimePipelineCustomizer
        {
            public string UniqueName { get { return "S3Sharp.Cancel"; } }

            public void Customize(Type type, RuntimePipeline pipeline)
            {
                pipeline.AddHandler(new CancelHandler());
            }
        }

        class CancelHandler : PipelineHandler
        {
            public override void InvokeSync(IExecutionContext executionContext)
            {
                check(executionContext);
                base.InvokeSync(executionContext);
            }

            public override Task<T> InvokeAsync<T>(IExecutionContext executionContext)
            {
                check(executionContext);
                return base.InvokeAsync<T>(executionContext);
            }

            static void check(IExecutionContext executionContext)
            {
                if (IsCanceled(executionContext.RequestContext.ClientConfig))
                    throw new UserCancelException();
            }
        }
    }
}
