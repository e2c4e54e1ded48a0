namespace Solretor.Contracts;
