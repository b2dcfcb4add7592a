-- The files of the script packages that GAdtScriptSourceManagerDb serves: one row a file.
CREATE TABLE adt_script_file (
    ixs_gdt         VARCHAR(64)  NOT NULL,
    file_name       VARCHAR(260) NOT NULL,
    content         BLOB         NOT NULL,
    last_write_time TIMESTAMP,
    PRIMARY KEY (ixs_gdt, file_name)
);
