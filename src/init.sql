-- Creates the database when its file is missing.
CREATE TABLE config (key TEXT PRIMARY KEY, value TEXT);
INSERT INTO config (key, value) VALUES ('point_num', '100');

CREATE TABLE device (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT, port TEXT, rate TEXT, color TEXT, modbus_id INTEGER, product_id INTEGER,
    alarm_switch INTEGER, alarm_upper_limit REAL, alarm_lower_limit REAL
);

-- Register map: addresses count registers from 0 in the block of read_quantity registers that is
-- read; a value is the register's read as its type, divided by its scale.
CREATE TABLE product (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT, read_quantity INTEGER,
    flow_value_address INTEGER, flow_value_type TEXT, flow_value_scale REAL,
    total_flow_value_address INTEGER, total_flow_value_type TEXT, total_flow_value_scale REAL,
    temperature_value_address INTEGER, temperature_value_type TEXT, temperature_value_scale REAL,
    flow_unit_value_address INTEGER, flow_unit_value_type TEXT, flow_unit_args TEXT,
    alarm_switch_address INTEGER,
    alarm_upper_address INTEGER, alarm_upper_type TEXT, alarm_upper_scale REAL,
    alarm_lower_address INTEGER, alarm_lower_type TEXT, alarm_lower_scale REAL,
    alarm_upper_flag_address INTEGER, alarm_lower_flag_address INTEGER,
    modbus_id_address INTEGER, reset_total_flow_cmd TEXT
);
INSERT INTO product VALUES (1, 'FM-100', 10,
    0, 'Signed', 10, 1, 'Long', 10, 3, 'Signed', 10,
    4, 'Signed', '{"0":"L/Min","1":"m³/h","2":"L/h"}',
    5, 6, 'Signed', 10, 7, 'Signed', 10, 8, 9,
    10, '{id}-06-00-0B-00-01');
INSERT INTO product (id, name, read_quantity, flow_value_address, flow_value_type, flow_value_scale,
    total_flow_value_address, total_flow_value_type, total_flow_value_scale)
    VALUES (2, 'FM-20', 3, 0, 'Signed', 10, 1, 'Long', 10);

CREATE TABLE history_data (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    name TEXT, flow_value REAL, total_flow_value REAL, temperature_value REAL, time TEXT
);
