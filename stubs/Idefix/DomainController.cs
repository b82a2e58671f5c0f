// Stand-in for the Idefix dependency-injection library, which no package registry serves:
// a domain controller whose current domain hands every service on to a Lamar container.
using System;
using Idefix.DependencyInjection.Abstractions;
using Lamar;
using Microsoft.Extensions.DependencyInjection;

namespace Idefix.DependencyInjection.Abstractions
{
    public interface IDomain
    {
        IServiceProvider ServiceProvider { get; }
    }

    public interface IDomainController
    {
        IDomain CurrentDomain { get; }
    }
}

namespace Idefix.DependencyInjection.LamarWrappers
{
    public class DomainController : IDomainController
    {
        // The program starts one domain only (parent null): nested domains are not stood in for.
        public DomainController(IServiceCollection services, IDomainController parent)
        {
            CurrentDomain = new Domain(new Container(services));
        }

        public IDomain CurrentDomain { get; }

        private class Domain : IDomain
        {
            public Domain(IServiceProvider serviceProvider)
            {
                ServiceProvider = serviceProvider;
            }

            public IServiceProvider ServiceProvider { get; }
        }
    }
}
