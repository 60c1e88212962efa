using Ad.Tools.Dal.Abstractions.Interfaces;

namespace MdExplorer.Abstractions.DB;

/// The user's settings database: projects, settings, code root bindings, chat history.
public interface IUserSettingsDB : ISessionDB { }

/// A project's engine database (only named as a type).
public interface IEngineDB : ISessionDB { }

/// A project's own database (only named as a type).
public interface IProjectDB : ISessionDB { }
