/*
 * An empty class implementing IWindowFactory; it adds no members.
 */
using Backoffice.Interfaces;

namespace Backoffice.Factories;

public class WindowFactory : IWindowFactory;
