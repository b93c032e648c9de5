#!/usr/bin/python3
# Waits for the program's tray menu (over dbus, registered with ../shared/tray/sniwatch.py), prints
# its labels, then clicks the item labelled exactly "Çıkış".
import sys, time, dbus
bus = dbus.SessionBus()
for _ in range(240):
    try:
        w = bus.get_object('org.kde.StatusNotifierWatcher', '/StatusNotifierWatcher')
        name = str(w.Get('org.kde.StatusNotifierWatcher', 'RegisteredStatusNotifierItems', dbus_interface=dbus.PROPERTIES_IFACE)[-1])
        props = bus.get_object(name, '/StatusNotifierItem').GetAll('org.kde.StatusNotifierItem', dbus_interface=dbus.PROPERTIES_IFACE)
        menu = bus.get_object(name, str(props['Menu']))
        _, (_, _, items) = menu.GetLayout(0, 1, dbus.Array([], signature='s'), dbus_interface='com.canonical.dbusmenu')
        labels = [(int(i[0]), str(i[1].get('label', ''))) for i in items]
        if labels and labels[0][1] != 'Vakitler yükleniyor…':
            break
    except (dbus.DBusException, IndexError):
        pass
    time.sleep(0.5)
else:
    sys.exit('no tray menu')
print('\n'.join(label for _, label in labels), flush=True)
quit_id = next(i for i, label in labels if label == 'Çıkış')
menu.Event(quit_id, 'clicked', dbus.Int32(0), dbus.UInt32(int(time.time())), dbus_interface='com.canonical.dbusmenu')
