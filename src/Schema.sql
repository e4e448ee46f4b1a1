-- The local store: one row a log entry; server_uploaded_time is set when the log server confirms it.
CREATE TABLE IF NOT EXISTS log_entry (
    id bigserial PRIMARY KEY,
    log_date timestamptz NOT NULL,
    log_level varchar(20) NOT NULL,
    log_text text,
    method_name text,
    file_path text,
    source_line_number integer NOT NULL,
    caller text,
    caller_layer text,
    execution_time integer NOT NULL,
    exception text,
    system_id text,
    computer_name text,
    server_uploaded_time timestamptz
);
