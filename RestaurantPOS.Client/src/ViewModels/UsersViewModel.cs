/*
 * Provides the view model for the user administration screen, covering system users (admins and
 * cashiers), waiters and deactivated accounts, all read and written through one
 * RestaurantDbContext. Every database operation runs under the _ops semaphore and ends by calling
 * RecargarListasAsync, which replaces the three bound lists. The cashier's screen access is stored
 * in CashierAllowedSections as one semicolon-separated string. That string holds section keys,
 * "Caja.*" cash permission keys and the marker keys "Caja.Configurado" and
 * "Caja.AccionesConfigurado". Selecting a user fills two checkbox collections from that string,
 * and separate commands write each group back while keeping the other group.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RestaurantPOS.Core.Models;
using RestaurantPOS.Infrastructure.Data;
using Microsoft.EntityFrameworkCore;
using System.Windows;

namespace RestaurantPOS.Client.ViewModels;

public partial class UsersViewModel : ObservableObject
{
    /// <summary>
    /// Shared context used by every command, so each command must finish its query and
    /// SaveChangesAsync before another one starts on it.
    /// </summary>
    private readonly RestaurantDbContext _context;
    /// <summary>
    /// One-slot gate around context work, because DbContext does not allow concurrent operations.
    /// Double clicks or overlapping commands wait here instead of running in parallel.
    /// </summary>
    private readonly SemaphoreSlim _ops = new(1, 1);

    /// <summary>
    /// Active admins and cashiers sorted by name. The list is replaced, not mutated, in
    /// RecargarListasAsync, so the generated property raises its change notification.
    /// </summary>
    [ObservableProperty]
    private List<User> _usuariosSistema = [];

    [ObservableProperty]
    private List<User> _meseros = [];

    [ObservableProperty]
    private List<User> _usuariosDesactivados = [];

    /// <summary>
    /// Only Admin and Cashier are offered for system users. Waiters are created separately by
    /// AgregarMeseroAsync with the Waiter role.
    /// </summary>
    [ObservableProperty]
    private List<UserRole> _roles = [UserRole.Admin, UserRole.Cashier];

    /// <summary>
    /// Section checkboxes for a cashier. Each option's Key is the token stored in
    /// CashierAllowedSections.
    /// </summary>
    public ObservableCollection<CashierSectionOption> ApartadosDisponibles { get; } = new();
    /// <summary>
    /// Cash permission checkboxes whose keys all start with "Caja.". That prefix is what separates
    /// them from the plain "Caja" section key.
    /// </summary>
    public ObservableCollection<CashierSectionOption> PermisosCajaDisponibles { get; } = new();

    [ObservableProperty]
    private User? _selectedUsuarioSistema;

    [ObservableProperty]
    private bool _mostrarApartadosCajero;

    [ObservableProperty]
    private string _nombre = string.Empty;

    [ObservableProperty]
    private string _usuario = string.Empty;

    [ObservableProperty]
    private string _contrasena = string.Empty;

    [ObservableProperty]
    private UserRole _rol = UserRole.Cashier;

    [ObservableProperty]
    private bool _isEditingUser;

    /// <summary>
    /// Id of the user loaded by EditarUsuario. Null means the form is in add mode, and
    /// GuardarEdicionUsuarioAsync does nothing.
    /// </summary>
    private int? _editingUserId;

    [ObservableProperty]
    private string _nombreMesero = string.Empty;

    [ObservableProperty]
    private bool _meseroActivo = true;

    /// <summary>
    /// Computed inverse of MostrarApartadosCajero. It has no backing field, so
    /// OnMostrarApartadosCajeroChanged raises its notification by hand.
    /// </summary>
    public bool MostrarHintApartadosCajero => !MostrarApartadosCajero;

    public UsersViewModel(RestaurantDbContext context)
    {
        _context = context;
        InicializarApartados();
    }

    /// <summary>
    /// Every selection change, including null, reloads both checkbox groups from the newly selected
    /// user's stored string.
    /// </summary>
    partial void OnSelectedUsuarioSistemaChanged(User? value)
        => CargarApartadosDesdeUsuarioSeleccionado();

    partial void OnMostrarApartadosCajeroChanged(bool value)
        => OnPropertyChanged(nameof(MostrarHintApartadosCajero));

    private void InicializarApartados()
    {
        // Guard so repeated calls do not duplicate options. It checks only the sections
        // collection, which is filled together with the permissions collection below.
        if (ApartadosDisponibles.Count > 0)
            return;

        ApartadosDisponibles.Add(new CashierSectionOption { Key = "Ventas", Display = "Ventas / Mesas" });
        ApartadosDisponibles.Add(new CashierSectionOption { Key = "Para Llevar", Display = "En mostrador" });
        ApartadosDisponibles.Add(new CashierSectionOption { Key = "Pedidos", Display = "Pedidos" });
        ApartadosDisponibles.Add(new CashierSectionOption { Key = "Clientes", Display = "Clientes" });
        ApartadosDisponibles.Add(new CashierSectionOption { Key = "Cocina", Display = "Áreas de Preparación" });
        ApartadosDisponibles.Add(new CashierSectionOption { Key = "Promociones", Display = "Promociones" });
        ApartadosDisponibles.Add(new CashierSectionOption { Key = "Caja", Display = "Caja" });
        ApartadosDisponibles.Add(new CashierSectionOption { Key = "Reportes", Display = "Reportes" });
        ApartadosDisponibles.Add(new CashierSectionOption { Key = "Configuracion", Display = "Configuración" });
        ApartadosDisponibles.Add(new CashierSectionOption { Key = "Productos", Display = "Productos" });
        ApartadosDisponibles.Add(new CashierSectionOption { Key = "Inventario", Display = "Inventario" });
        ApartadosDisponibles.Add(new CashierSectionOption { Key = "Formato de Ticket", Display = "Formato de Ticket" });
        ApartadosDisponibles.Add(new CashierSectionOption { Key = "Respaldo", Display = "Respaldo" });

        PermisosCajaDisponibles.Add(new CashierSectionOption { Key = "Caja.VerHistorial", Display = "Ver historial de ventas y cortes" });
        PermisosCajaDisponibles.Add(new CashierSectionOption { Key = "Caja.VerMontosEsperados", Display = "Ver montos esperados" });
        PermisosCajaDisponibles.Add(new CashierSectionOption { Key = "Caja.VerResultadoCorte", Display = "Ver resultado y diferencia del corte" });
        PermisosCajaDisponibles.Add(new CashierSectionOption { Key = "Caja.RealizarCorte", Display = "Realizar corte de caja" });
        PermisosCajaDisponibles.Add(new CashierSectionOption { Key = "Caja.AbrirCajon", Display = "Abrir cajón sin venta" });
        PermisosCajaDisponibles.Add(new CashierSectionOption { Key = "Caja.Acciones", Display = "Mostrar acciones de caja (agregar y retirar efectivo)" });
        PermisosCajaDisponibles.Add(new CashierSectionOption { Key = "Caja.Movimientos", Display = "Ver registros de movimientos del turno" });
    }

    /// <summary>
    /// Holds the same seven keys as PermisosCajaDisponibles, with Caja.Movimientos listed before
    /// Caja.Acciones.
    /// </summary>
    private static readonly string[] DefaultCashierCashPermissionKeys =
    [
        "Caja.VerHistorial",
        "Caja.VerMontosEsperados",
        "Caja.VerResultadoCorte",
        "Caja.RealizarCorte",
        "Caja.AbrirCajon",
        "Caja.Movimientos",
        "Caja.Acciones"
    ];

    /// <summary>
    /// Builds the default sections for a cashier: the first nine of the thirteen options.
    /// Productos, Inventario, Formato de Ticket and Respaldo are left out. The result contains no
    /// "Caja." keys.
    /// </summary>
    private static string GetDefaultCashierAllowedSections()
        => string.Join(
            ";",
            "Ventas",
            "Para Llevar",
            "Pedidos",
            "Clientes",
            "Cocina",
            "Promociones",
            "Caja",
            "Reportes",
            "Configuracion");

    /// <summary>
    /// Splits the stored string into a case-insensitive set, trimming each part and skipping empty
    /// ones. For example, " Ventas;;caja " gives {"Ventas","caja"}, and null or blank input gives
    /// an empty set.
    /// </summary>
    private static HashSet<string> ParseAllowedSections(string? raw)
    {
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(raw))
            return set;

        foreach (var part in raw.Split(';'))
        {
            var key = (part ?? string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(key))
                set.Add(key);
        }

        return set;
    }

    /// <summary>
    /// Clears every checkbox first, so a non-cashier or null selection leaves nothing ticked from
    /// the previous user.
    /// </summary>
    private void CargarApartadosDesdeUsuarioSeleccionado()
    {
        foreach (var item in ApartadosDisponibles)
            item.IsSelected = false;

        foreach (var item in PermisosCajaDisponibles)
            item.IsSelected = false;

        if (SelectedUsuarioSistema is null || SelectedUsuarioSistema.Role != UserRole.Cashier)
        {
            MostrarApartadosCajero = false;
            return;
        }

        MostrarApartadosCajero = true;

        var raw = SelectedUsuarioSistema.CashierAllowedSections;
        // An empty stored value is read as the default nine sections, which matches what
        // AgregarUsuarioSistemaAsync writes for new cashiers.
        if (string.IsNullOrWhiteSpace(raw))
            raw = GetDefaultCashierAllowedSections();

        var allowed = ParseAllowedSections(raw);

        foreach (var item in ApartadosDisponibles)
            item.IsSelected = allowed.Contains(item.Key);

        // Cash permissions count as configured when the marker is present or any other "Caja." key
        // exists. With the defaults, neither holds, so every cash checkbox stays unticked.
        bool hasExplicitCashPermissions =
            allowed.Contains("Caja.Configurado") ||
            allowed.Any(key => key.StartsWith("Caja.", StringComparison.OrdinalIgnoreCase) &&
                               !string.Equals(key, "Caja.Configurado", StringComparison.OrdinalIgnoreCase));

        foreach (var item in PermisosCajaDisponibles)
        {
            // Caja.Acciones is also ticked when Caja.Movimientos is stored and the
            // AccionesConfigurado marker is absent. For example, "Ventas;Caja.Movimientos" ticks
            // both Movimientos and Acciones, while adding ";Caja.AccionesConfigurado" ticks
            // Movimientos only.
            item.IsSelected = hasExplicitCashPermissions && (
                allowed.Contains(item.Key) ||
                (item.Key == "Caja.Acciones" &&
                 !allowed.Contains("Caja.AccionesConfigurado") &&
                 allowed.Contains("Caja.Movimientos")));
        }
    }

    [RelayCommand]
    public async Task CargarAsync()
    {
        // The semaphore is released before the selection is set below. Setting the selection
        // triggers only the in-memory checkbox reload, not a query.
        await _ops.WaitAsync();
        try
        {
            await RecargarListasAsync();
        }
        finally
        {
            _ops.Release();
        }

        if (SelectedUsuarioSistema is null && UsuariosSistema.Count > 0)
        {
            // On first load, the first cashier by name is preferred, so the cashier panel has
            // something to show. Otherwise the first user is used.
            SelectedUsuarioSistema = UsuariosSistema.FirstOrDefault(u => u.Role == UserRole.Cashier) ?? UsuariosSistema[0];
        }
    }

    [RelayCommand]
    public async Task AgregarUsuarioSistemaAsync()
    {
        // Blank input returns before the lock, leaving the form unchanged.
        if (string.IsNullOrWhiteSpace(Usuario) || string.IsNullOrWhiteSpace(Contrasena))
            return;

        await _ops.WaitAsync();
        try
        {
        var finalUser = Usuario.Trim();
        var finalPass = Contrasena.Trim();

        // The password is trimmed before the length check, so surrounding spaces do not count
        // toward the eight characters.
        if (finalPass.Length < 8)
        {
            System.Windows.MessageBox.Show("La contraseña debe tener al menos 8 caracteres.");
            // Returning inside try still releases the semaphore, but skips the form clearing after
            // the finally block, so the entered values stay for correction.
            return;
        }

        // Exact-match query on the trimmed name. Any case rules come from the database comparison.
        if (await _context.Users.AnyAsync(u => u.Username == finalUser))
        {
            System.Windows.MessageBox.Show("El nombre de usuario ya existe.");
            return;
        }

        var nuevo = new User
        {
            FullName = string.IsNullOrWhiteSpace(Nombre) ? finalUser : Nombre.Trim(),
            Username = finalUser,
            PasswordHash = Helpers.PasswordSecurity.Hash(finalPass),
            Role = Rol,
            CashierAllowedSections = Rol == UserRole.Cashier
                ? GetDefaultCashierAllowedSections()
                : null,
            IsActive = true,
            CreatedAt = DateTime.Now
        };

        _context.Users.Add(nuevo);
        await _context.SaveChangesAsync();
        await RecargarListasAsync();
        }
        finally
        {
            _ops.Release();
        }

        Nombre = string.Empty;
        Usuario = string.Empty;
        Contrasena = string.Empty;
    }

    /// <summary>
    /// Loads the user into the shared add/edit form. The password field is cleared, and leaving it
    /// empty on save keeps the current hash.
    /// </summary>
    public void EditarUsuario(User user)
    {
        if (user is null) return;

        _editingUserId = user.Id;
        IsEditingUser = true;
        Nombre = user.FullName;
        Usuario = user.Username;
        Contrasena = string.Empty;
        Rol = user.Role;
    }

    /// <summary>
    /// Returns the form to add mode with the Cashier role, matching the field's initial value.
    /// </summary>
    public void CancelarEdicionUsuario()
    {
        _editingUserId = null;
        IsEditingUser = false;
        Nombre = string.Empty;
        Usuario = string.Empty;
        Contrasena = string.Empty;
        Rol = UserRole.Cashier;
    }

    public async Task GuardarEdicionUsuarioAsync()
    {
        if (_editingUserId is null || string.IsNullOrWhiteSpace(Usuario)) return;

        await _ops.WaitAsync();
        try
        {
            var userId = _editingUserId.Value;
            var username = Usuario.Trim();
            // A whitespace-only entry trims to empty and is treated as "keep the current
            // password".
            var newPassword = Contrasena.Trim();
            var user = await _context.Users.SingleOrDefaultAsync(candidate => candidate.Id == userId);

            if (user is null)
            {
                MessageBox.Show("El usuario ya no está disponible.", "Usuarios", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The uniqueness check skips the edited user, so saving an unchanged username passes.
            if (await _context.Users.AnyAsync(candidate => candidate.Id != userId && candidate.Username == username))
            {
                MessageBox.Show("El nombre de usuario ya existe.", "Usuarios", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!string.IsNullOrEmpty(newPassword) && newPassword.Length < 8)
            {
                MessageBox.Show("La contraseña debe tener al menos 8 caracteres.", "Usuarios", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The count includes this user, so a result of 1 or less means it is the only active
            // admin. The query runs only when the earlier conditions hold, which is when an active
            // admin is being given another role.
            var wouldLoseLastAdmin = user.Role == UserRole.Admin &&
                                     Rol != UserRole.Admin &&
                                     user.IsActive &&
                                     await _context.Users.CountAsync(candidate => candidate.Role == UserRole.Admin && candidate.IsActive) <= 1;

            if (wouldLoseLastAdmin)
            {
                MessageBox.Show("No se puede cambiar el rol del último administrador activo.", "Usuarios", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            user.FullName = string.IsNullOrWhiteSpace(Nombre) ? username : Nombre.Trim();
            user.Username = username;

            if (!string.IsNullOrEmpty(newPassword))
            {
                user.PasswordHash = Helpers.PasswordSecurity.Hash(newPassword);
            }

            user.Role = Rol;
            // A user becoming a cashier keeps any stored sections and gets the defaults only when
            // none are stored. Any non-cashier role drops the string.
            if (Rol == UserRole.Cashier && string.IsNullOrWhiteSpace(user.CashierAllowedSections))
            {
                user.CashierAllowedSections = GetDefaultCashierAllowedSections();
            }
            else if (Rol != UserRole.Cashier)
            {
                user.CashierAllowedSections = null;
            }

            await _context.SaveChangesAsync();
            await RecargarListasAsync();

            // Reselects the edited user from the reloaded list, which reloads the checkboxes, and
            // then resets the form.
            SelectedUsuarioSistema = UsuariosSistema.FirstOrDefault(candidate => candidate.Id == userId);
            CancelarEdicionUsuario();
        }
        finally
        {
            _ops.Release();
        }
    }

    [RelayCommand]
    public async Task GuardarApartadosCajeroAsync()
    {
        // Works only on cashiers. The query below also requires the Cashier role, so a role
        // changed elsewhere makes the save a silent no-op.
        if (SelectedUsuarioSistema is null || SelectedUsuarioSistema.Role != UserRole.Cashier)
            return;

        await _ops.WaitAsync();
        try
        {
            var cashierId = SelectedUsuarioSistema.Id;
            var cashier = await _context.Users
                .SingleOrDefaultAsync(u => u.Id == cashierId && u.Role == UserRole.Cashier);

            if (cashier is null)
                return;

            // Keeps the stored cash permissions untouched while the section checkboxes are
            // rewritten.
            var existingCashPermissions = ParseAllowedSections(cashier.CashierAllowedSections)
                .Where(key => key.StartsWith("Caja.", StringComparison.OrdinalIgnoreCase))
                .ToList();

            // Writing the marker makes the next load treat cash permissions as configured. A
            // cashier saved with sections only then shows every cash box unticked, instead of
            // falling through to the unconfigured case.
            if (!existingCashPermissions.Contains("Caja.Configurado", StringComparer.OrdinalIgnoreCase))
                existingCashPermissions.Add("Caja.Configurado");

            // For example, ticked {Ventas, Caja} with stored "Ventas;Caja.AbrirCajon" saves
            // "Ventas;Caja;Caja.AbrirCajon;Caja.Configurado".
            var selectedAllowed = ApartadosDisponibles
                .Where(x => x.IsSelected)
                .Select(x => x.Key)
                .Concat(existingCashPermissions)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            cashier.CashierAllowedSections = string.Join(";", selectedAllowed);
            await _context.SaveChangesAsync();

            // Copies the saved string onto the bound object so later reads of the selection see it
            // without a reload.
            SelectedUsuarioSistema.CashierAllowedSections = cashier.CashierAllowedSections;
        }
        finally
        {
            _ops.Release();
        }
    }

    [RelayCommand]
    public async Task GuardarPermisosCajaAsync()
    {
        if (SelectedUsuarioSistema is null || SelectedUsuarioSistema.Role != UserRole.Cashier)
            return;

        await _ops.WaitAsync();
        try
        {
            var cashierId = SelectedUsuarioSistema.Id;
            var cashier = await _context.Users
                .SingleOrDefaultAsync(u => u.Id == cashierId && u.Role == UserRole.Cashier);

            if (cashier is null)
                return;

            // Keeps every stored key without the "Caja." prefix, including the plain "Caja"
            // section.
            var existingNonCash = ParseAllowedSections(cashier.CashierAllowedSections)
                .Where(key => !key.StartsWith("Caja.", StringComparison.OrdinalIgnoreCase))
                .ToList();

            // A string with no section keys, such as null or cash keys only, falls back to the
            // nine default sections rather than saving a cashier with no screens.
            if (existingNonCash.Count == 0)
            {
                existingNonCash = ParseAllowedSections(GetDefaultCashierAllowedSections()).ToList();
            }

            // Both markers are always appended. AccionesConfigurado turns off the fallback that
            // ticks Acciones from Movimientos, so an unticked Acciones box stays unticked on
            // reload.
            var allowed = existingNonCash
                .Concat(PermisosCajaDisponibles.Where(x => x.IsSelected).Select(x => x.Key))
                .Append("Caja.Configurado")
                .Append("Caja.AccionesConfigurado")
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            cashier.CashierAllowedSections = string.Join(";", allowed);
            await _context.SaveChangesAsync();

            SelectedUsuarioSistema.CashierAllowedSections = cashier.CashierAllowedSections;
        }
        finally
        {
            _ops.Release();
        }
    }

    public async Task<bool> CambiarContrasenaCajeroAsync(
        User user,
        string adminUsername,
        string adminPassword,
        string nuevaContrasena)
    {
        // Only cashiers can be changed here, and the target object is re-read below by Id to
        // confirm it is still an active cashier.
        if (user is null || user.Role != UserRole.Cashier || string.IsNullOrWhiteSpace(nuevaContrasena))
            return false;

        // The length is checked on the value exactly as given, without trimming, and the new hash
        // is made from that value.
        if (nuevaContrasena.Length < 8)
        {
            MessageBox.Show(
                "La nueva contraseña debe tener al menos 8 caracteres.",
                "Usuarios",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }

        await _ops.WaitAsync();
        try
        {
            // Admin credentials must match an active admin. SingleOrDefaultAsync throws if more
            // than one row matches the name.
            var admin = await _context.Users.SingleOrDefaultAsync(u =>
                u.IsActive &&
                u.Role == UserRole.Admin &&
                u.Username == adminUsername.Trim());

            if (admin is null || !Helpers.PasswordSecurity.Verify(
                adminPassword,
                admin.PasswordHash,
                out var upgradedAdminHash))
            {
                MessageBox.Show(
                    "Las credenciales de administrador no son válidas.",
                    "Autorización requerida",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            var cashier = await _context.Users.SingleOrDefaultAsync(u =>
                u.Id == user.Id && u.IsActive && u.Role == UserRole.Cashier);

            if (cashier is null)
            {
                MessageBox.Show(
                    "El cajero ya no está disponible.",
                    "Usuarios",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return false;
            }

            // Verify may return a replacement hash for the admin's stored one. It is saved in the
            // same SaveChangesAsync as the cashier's new hash.
            if (!string.IsNullOrWhiteSpace(upgradedAdminHash))
            {
                admin.PasswordHash = upgradedAdminHash;
            }

            cashier.PasswordHash = Helpers.PasswordSecurity.Hash(nuevaContrasena);
            await _context.SaveChangesAsync();
            // True only after the save. Every rejection shows a message and returns false, and no
            // lists are reloaded.
            return true;
        }
        finally
        {
            _ops.Release();
        }
    }

    [RelayCommand]
    public async Task DesactivarUsuarioAsync(User? user)
    {
        if (user is null) return;
        // SetActivoAsync and CargarAsync each take and release the semaphore in turn, so these two
        // awaits run one after the other without nesting.
        await SetActivoAsync(user, false);
        await CargarAsync();
    }

    [RelayCommand]
    public async Task AgregarMeseroAsync()
    {
        if (string.IsNullOrWhiteSpace(NombreMesero))
            return;

        await _ops.WaitAsync();
        try
        {
        var clean = NombreMesero.Trim();
        // Builds a username from the name, for example "Ana Lopez" becomes "waiter.ana.lopez".
        var uname = "waiter." + clean.ToLower().Replace(' ', '.');
        // Random 32-hex-digit password that is hashed and not kept or shown anywhere in this
        // class.
        var passwd = Guid.NewGuid().ToString("N");

        if (await _context.Users.AnyAsync(u => u.Username == uname))
        {
            // On a name clash, a dot and the last 26 hex digits of a new GUID are appended. Only
            // one clash check is made.
            uname = uname + "." + Guid.NewGuid().ToString("N").Substring(6);
        }

        var waiter = new User
        {
            FullName = clean,
            Username = uname,
            PasswordHash = Helpers.PasswordSecurity.Hash(passwd),
            Role = UserRole.Waiter,
            IsActive = MeseroActivo,
            CreatedAt = DateTime.Now
        };

        _context.Users.Add(waiter);
        await _context.SaveChangesAsync();

        await RecargarListasAsync();
        }
        finally
        {
            _ops.Release();
        }
        NombreMesero = string.Empty;
        MeseroActivo = true;
    }

    public async Task SetActivoAsync(User? user, bool isActive)
    {
        if (user is null) return;
        await _ops.WaitAsync();
        try
        {
        if (!isActive && user.Role == UserRole.Admin)
        {
            // Counts the other active admins. When none remain, the in-memory flag is put back to
            // true and nothing is saved.
            var activeAdmins = await _context.Users.CountAsync(u => u.Role == UserRole.Admin && u.IsActive && u.Id != user.Id);
            if (activeAdmins <= 0)
            {
                user.IsActive = true;
                ShowLastAdminWarning();
                return;
            }
        }

        user.IsActive = isActive;
        await _context.SaveChangesAsync();
        await RecargarListasAsync();
        }
        finally
        {
            _ops.Release();
        }
    }

    // The warning lives in its own method, so callers that never hit the last-admin case (such as
    // DesactivarUsuarioAsync) do not load WPF when SetActivoAsync runs.
    private static void ShowLastAdminWarning() =>
        MessageBox.Show("No se puede desactivar el ultimo administrador activo.");

    [RelayCommand]
    public async Task EliminarUsuarioAsync(User? user)
    {
        if (user is null) return;

        int deletedUserId = user.Id;

        await _ops.WaitAsync();
        try
        {
        // The count includes the user being deleted, so 1 or less with an active admin user means
        // it is the last one.
        var activeAdmins = await _context.Users.CountAsync(u => u.Role == UserRole.Admin && u.IsActive);
        if (user.Role == UserRole.Admin && user.IsActive && activeAdmins <= 1)
        {
            MessageBox.Show("No se puede eliminar o desactivar el ultimo administrador activo.");
            return;
        }

        // Users referenced by history rows are deactivated instead of removed. Others are deleted
        // outright in the same save.
        if (await UserHasHistoryAsync(user.Id))
        {
            user.IsActive = false;
            MessageBox.Show("El usuario tiene historial de ventas o caja. Se desactivo para conservar el historial.");
        }
        else
        {
            _context.Users.Remove(user);
        }

        await _context.SaveChangesAsync();
        await RecargarListasAsync();
        }
        finally
        {
            _ops.Release();
        }

        if (SelectedUsuarioSistema != null)
        {
            // The removed or deactivated user is no longer in the active list, so this lookup
            // falls back to the first remaining user, or null if the list is empty.
            SelectedUsuarioSistema = UsuariosSistema.FirstOrDefault(u => u.Id == deletedUserId) ?? UsuariosSistema.FirstOrDefault();
        }
    }

    [RelayCommand]
    public async Task EliminarMeseroAsync(User? user)
    {
        if (user is null) return;

        await _ops.WaitAsync();
        try
        {
        // Waiters skip the admin check but follow the same rule: deactivate when history exists,
        // otherwise delete.
        if (await UserHasHistoryAsync(user.Id))
        {
            user.IsActive = false;
            MessageBox.Show("El mesero tiene historial de ventas. Se desactivo para conservar el historial.");
        }
        else
        {
            _context.Users.Remove(user);
        }

        await _context.SaveChangesAsync();
        await RecargarListasAsync();
        }
        finally
        {
            _ops.Release();
        }
    }

    /// <summary>
    /// Checks the tables in order and skips each later query once an earlier one finds a row. At
    /// most four queries run, and fewer run when history is found early.
    /// </summary>
    private async Task<bool> UserHasHistoryAsync(int userId)
    {
        var hasOrders = await _context.Orders.AnyAsync(o => o.UserId == userId);
        var hasPayments = !hasOrders && await _context.Payments.AnyAsync(p => p.CashierUserId == userId);
        var hasCashRegisters = !hasOrders && !hasPayments && await _context.CashRegisters.AnyAsync(c => c.UserId == userId || c.ClosedByUserId == userId);
        var hasCashMovements = !hasOrders && !hasPayments && !hasCashRegisters && await _context.CashDrawerMovements.AnyAsync(m => m.CreatedByUserId == userId || m.AuthorizedByUserId == userId);
        return hasOrders || hasPayments || hasCashRegisters || hasCashMovements;
    }

    /// <summary>
    /// Reactivation has no role checks. A cashier's stored sections are kept as they were.
    /// </summary>
    public async Task ReactivarUsuarioAsync(User? user)
    {
        if (user is null) return;
        await _ops.WaitAsync();
        try
        {
        user.IsActive = true;
        await _context.SaveChangesAsync();
        await RecargarListasAsync();
        }
        finally
        {
            _ops.Release();
        }
    }

    /// <summary>
    /// Runs three queries and replaces each list. Callers hold the semaphore while it runs.
    /// </summary>
    private async Task RecargarListasAsync()
    {
        UsuariosSistema = await _context.Users
            .Where(u => u.IsActive && (u.Role == UserRole.Admin || u.Role == UserRole.Cashier))
            .OrderBy(u => u.FullName)
            .ToListAsync();

        Meseros = await _context.Users
            .Where(u => u.IsActive && u.Role == UserRole.Waiter)
            .OrderBy(u => u.FullName)
            .ToListAsync();

        // Deactivated users of every role, grouped by the Role enum's order and then by name.
        UsuariosDesactivados = await _context.Users
            .Where(u => !u.IsActive)
            .OrderBy(u => u.Role)
            .ThenBy(u => u.FullName)
            .ToListAsync();
    }
}
